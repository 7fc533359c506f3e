/*
 * Builds a Datastore connection for the given project whose client speaks gRPC to localhost port
 * 8081 over an insecure, unencrypted channel, with default client settings.
 */
using Google.Cloud.Datastore.V1;

namespace Galtelix.Orm.Datastore.Connection
{
  public static class DatastoreConnectionHelper
  {
    public static IDatastoreConnection CreateWithLocalhostClient(string projectId)
    {
      return new DatastoreConnection()
      {
        Client = new DatastoreClientImpl(
          new Google.Cloud.Datastore.V1.Datastore.DatastoreClient(
            new Grpc.Core.Channel("localhost", 8081, Grpc.Core.ChannelCredentials.Insecure)), new DatastoreSettings()),
      ProjectId = projectId
      };
    }
  }
}
