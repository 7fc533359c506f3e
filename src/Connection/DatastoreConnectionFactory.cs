/*
 * Builds connections either to a local Datastore emulator over a plain gRPC channel or to the real
 * service using JSON credentials. Both paths return the same connection type, carrying the project
 * ID exactly as given.
 */
using Google.Cloud.Datastore.V1;

namespace Galtelix.Orm.Datastore.Connection
{
    public static class DatastoreConnectionFactory
    {
        public static IDatastoreConnection CreateForEmulator(string projectId, string host = "localhost", int port = 8081)
        {
            // Insecure channel credentials send requests with no TLS and no authentication.
            var channel = new Grpc.Core.Channel(host, port, Grpc.Core.ChannelCredentials.Insecure);
            // Wraps the generated gRPC client directly instead of going through the builder, so
            // requests use the channel created above.
            var client = new DatastoreClientImpl(new Google.Cloud.Datastore.V1.Datastore.DatastoreClient(channel), new DatastoreSettings());
            return new DatastoreConnection { Client = client, ProjectId = projectId };
        }

        public static IDatastoreConnection Create(string googleCredentialJson, string projectId)
        {
            var clientBuilder = new DatastoreClientBuilder();
            // This property takes the credential JSON text itself, not a file path.
            clientBuilder.JsonCredentials = googleCredentialJson;
            var client = clientBuilder.Build();
            return new DatastoreConnection { Client = client, ProjectId = projectId };
        }

    }
}
