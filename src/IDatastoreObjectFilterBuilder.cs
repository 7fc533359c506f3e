/*
 * Contract for turning an object's values into a Datastore query Filter.
 */
using Google.Cloud.Datastore.V1;

namespace Galtelix.Orm.Datastore
{
    public interface IDatastoreObjectFilterBuilder<TDomain> where TDomain : class, IDomainModel
    {
        Filter BuildFilterByObject(object obj, bool includeEmptyValueTypesAsFilter = false);
    }
}
