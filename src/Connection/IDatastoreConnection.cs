/*
 * Read-only view of a client and its target project ID.
 */
using Google.Cloud.Datastore.V1;

namespace Galtelix.Orm.Datastore.Connection
{
    public interface IDatastoreConnection
    {
        string ProjectId { get; }
        DatastoreClient Client { get; }
    }
}
