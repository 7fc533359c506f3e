/*
 * Hands out one DatastoreObjectBuilder per domain type per thread, creating it on the first
 * request and returning the same instance afterwards.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Galtelix.Orm.Datastore;

public class DatastoreObjectBuilderFactory {
	/// <summary>
	/// Each thread gets its own dictionary, so the lookups and adds below need no locking.
	/// </summary>
	private readonly ThreadLocal<Dictionary<Type, IDatastoreObjectBuilder>> _cache =
		new(() => new Dictionary<Type, IDatastoreObjectBuilder>());

	public DatastoreObjectBuilder<TDomain> Create<TDomain>() where TDomain : class, IDomainModel {
		var type = typeof(TDomain);
		if(_cache.Value.ContainsKey(type)) {
			return _cache.Value[type] as DatastoreObjectBuilder<TDomain>;
		}
		var result = new DatastoreObjectBuilder<TDomain>();
		_cache.Value.Add(type, result);
		return result;
	}
}
