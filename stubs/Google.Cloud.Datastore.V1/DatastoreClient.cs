// Stand-in for Google.Cloud.Datastore.V1 (not served here): the clients that src/ creates. They
// make no network call; each one reaches the in-memory store of its channel target.
using Google.Apis.Auth.OAuth2;
using Grpc.Core;

namespace Google.Cloud.Datastore.V1;

public static class Datastore {
	public class DatastoreClient {
		/// <summary>
		/// Every client on the same target (host:port) shares one store.
		/// </summary>
		public DatastoreClient(ChannelBase channel) : this(channel.Target) {
		}

		internal DatastoreClient(string target) {
			Store = InMemoryStore.For(target);
		}

		internal InMemoryStore Store { get; }
	}
}

public class DatastoreSettings {
}

public abstract class DatastoreClient {
	internal abstract InMemoryStore Store { get; }
}

public sealed class DatastoreClientImpl : DatastoreClient {
	private readonly Datastore.DatastoreClient _grpcClient;

	public DatastoreClientImpl(Datastore.DatastoreClient grpcClient, DatastoreSettings settings) {
		_grpcClient = grpcClient;
	}

	internal override InMemoryStore Store => _grpcClient.Store;
}

public sealed class DatastoreClientBuilder {
	/// <summary>
	/// Name of the store that stands in for the cloud service.
	/// </summary>
	private const string CloudServiceTarget = "cloud service";

	public string JsonCredentials { get; set; }

	/// <summary>
	/// Reads the credential, so a malformed one throws here.
	/// </summary>
	public DatastoreClient Build() {
		CredentialFactory.FromJson<ServiceAccountCredential>(JsonCredentials);
		return new DatastoreClientImpl(new Datastore.DatastoreClient(CloudServiceTarget), new DatastoreSettings());
	}
}
