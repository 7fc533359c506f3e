// Stand-in for Google.Cloud.Datastore.V1 (not served here): the database calls that src/ makes,
// served by an in-memory store.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Google.Protobuf;
using Grpc.Core;

namespace Google.Cloud.Datastore.V1;

/// <summary>
/// The data behind one channel target: entities by partition (project and namespace) and by key.
/// </summary>
internal sealed class InMemoryStore {
	private static readonly ConcurrentDictionary<string, InMemoryStore> Stores = new();

	private readonly Dictionary<(string, string), Dictionary<string, Entity>> _partitions = new();
	private long _lastId;

	internal static InMemoryStore For(string target) => Stores.GetOrAdd(target, _ => new InMemoryStore());

	internal Dictionary<string, Entity> Partition(string projectId, string namespaceId) {
		lock(this) {
			if(!_partitions.TryGetValue((projectId, namespaceId), out var partition)) {
				partition = new Dictionary<string, Entity>();
				_partitions.Add((projectId, namespaceId), partition);
			}
			return partition;
		}
	}

	internal long AllocateId() => ++_lastId;
}

public sealed class DatastoreDb {
	private readonly InMemoryStore _store;
	private readonly Dictionary<string, Entity> _entities;

	private DatastoreDb(InMemoryStore store, Dictionary<string, Entity> entities) {
		_store = store;
		_entities = entities;
	}

	public static DatastoreDb Create(string projectId, string namespaceId, DatastoreClient client) =>
		new(client.Store, client.Store.Partition(projectId, namespaceId));

	public KeyFactory CreateKeyFactory(string kind) => new(null, kind);

	/// <summary>
	/// Fails with AlreadyExists, writing nothing, when one of the keys is stored.
	/// </summary>
	public Task<IReadOnlyList<Key>> InsertAsync(params Entity[] entities) => Write(entities, exists => exists ? StatusCode.AlreadyExists : null);

	public Task<IReadOnlyList<Key>> UpsertAsync(params Entity[] entities) => Write(entities, _ => null);

	/// <summary>
	/// Fails with NotFound, writing nothing, when one of the keys is not stored.
	/// </summary>
	public Task UpdateAsync(params Entity[] entities) => Write(entities, exists => exists ? null : StatusCode.NotFound);

	public Task DeleteAsync(IEnumerable<Key> keys) {
		lock(_store) {
			foreach(var key in keys) {
				_entities.Remove(key.ToString());
			}
		}
		return Task.CompletedTask;
	}

	public async Task<Entity> LookupAsync(Key key) => (await LookupAsync(new[] { key }))[0];

	/// <summary>
	/// One entry per key, in order, null where nothing is stored.
	/// </summary>
	public Task<IReadOnlyList<Entity>> LookupAsync(params Key[] keys) {
		lock(_store) {
			IReadOnlyList<Entity> found = keys.Select(key => _entities.GetValueOrDefault(key.ToString())).ToList();
			return Task.FromResult(found);
		}
	}

	public Task<DatastoreQueryResults> RunQueryAsync(Query query) {
		lock(_store) {
			var matches = _entities.Values
				.Where(e => e.Key.Path[^1].Kind == query.Kind && (query.Filter?.Matches(e) ?? true))
				.Where(e => query.Order.All(order => e.Find(order.Property) != null))
				.ToList();
			matches.Sort((left, right) => {
				foreach(var order in query.Order) {
					var result = Value.Compare(left.Find(order.Property), right.Find(order.Property));
					if(result != 0) {
						return order.Descending ? -result : result;
					}
				}
				return Key.Compare(left.Key, right.Key);
			});

			var start = query.StartCursor == null || query.StartCursor.IsEmpty ? 0 : int.Parse(query.StartCursor.ToStringUtf8());
			var page = matches.Skip(start).Take(query.Limit ?? int.MaxValue)
				.Select(e => e.Copy(e.Key, property => query.Projection.Count == 0 || query.Projection.Contains(property)))
				.ToList();
			var end = start + page.Count;
			return Task.FromResult(new DatastoreQueryResults {
				Entities = page,
				EndCursor = ByteString.CopyFromUtf8(end.ToString()),
				MoreResults = end < matches.Count
					              ? QueryResultBatch.Types.MoreResultsType.MoreResultsAfterLimit
					              : QueryResultBatch.Types.MoreResultsType.NoMoreResults
			});
		}
	}

	/// <summary>
	/// Checks every entity first, so a failing call writes nothing; then stores copies, with an id
	/// allocated for each incomplete key, and gives the keys in order.
	/// </summary>
	private Task<IReadOnlyList<Key>> Write(Entity[] entities, System.Func<bool, StatusCode?> failure) {
		lock(_store) {
			foreach(var entity in entities) {
				if(failure(entity.Key.IsComplete && _entities.ContainsKey(entity.Key.ToString())) is { } code) {
					throw new RpcException(new Status(code, $"Entity {entity.Key}: {code}"));
				}
			}
			IReadOnlyList<Key> keys = entities.Select(entity => {
				var key = entity.Key.IsComplete ? entity.Key : entity.Key.WithId(_store.AllocateId());
				_entities[key.ToString()] = entity.Copy(key, _ => true);
				return key;
			}).ToList();
			return Task.FromResult(keys);
		}
	}
}
