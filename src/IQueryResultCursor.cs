/*
 * Carries the cursor string from which a paged query resumes.
 */
namespace Galtelix.Orm.Datastore
{
    public interface IQueryResultCursor
    {
        string StartCursor { get; }
    }
}
