/*
 * Mutable holder pairing a Datastore client with the project ID it targets.
 */
using Google.Cloud.Datastore.V1;

namespace Galtelix.Orm.Datastore.Connection
{
    public class DatastoreConnection: IDatastoreConnection
    {
        public string ProjectId { get; set; }

        public DatastoreClient Client { get; set; }
    }
}
