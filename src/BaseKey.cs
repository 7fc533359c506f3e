using System;
using System.Collections.Generic;

namespace Galtelix.Orm.Datastore;

/// <summary>
/// Shared state for datastore keys: the id or name, the kind, and the parents from outermost to
/// innermost.
/// </summary>
public abstract class BaseKey: IKey {

	private object _key;
	public object Key {
		get {
			if(_key is string keyString) {
				return keyString.Replace('→', '/');
			}

			return _key;
		}
		set {
			// A string is first normalised to '/', then every '/' is stored as '→'. For example
			// "a/b" and "a→b" both store "a→b" and both read back as "a/b".
			if(value is string keyString) {
				if(keyString.Contains('→', StringComparison.InvariantCulture)) {
					keyString = keyString.Replace('→', '/');
				}
				_key = keyString.Replace('/', '→');
				return;
			}
			_key = value;
		}
	}

	/// <summary>
	/// Raw stored value without the '→' to '/' swap. This is what BuildKey sends to the datastore.
	/// </summary>
	public object KeySafe => _key;




	public string? Kind { get; protected set; }
	public ICollection<IKey>? AncestorPath { get; protected set; }

	/// <summary>
	/// A key with no parents, whether its path is empty or null, is a root key.
	/// </summary>
	public virtual bool IsRootKey => (AncestorPath?.Count ?? 0) == 0;
}
