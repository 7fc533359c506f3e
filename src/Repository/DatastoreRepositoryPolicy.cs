/*
 * Repository behavior options, used when a repository is built from a connection.
 */
namespace Galtelix.Orm.Datastore.Repository
{
    public enum DatastoreRepositoryPolicy
    {
        None = 0,
        StoreNamespaceMandatoryValidation = 1
    }
}
