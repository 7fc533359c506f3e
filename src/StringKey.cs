/*
 * Wraps a string key with an optional kind and ancestor path, built through the Get overloads or
 * by implicit conversion from string. BaseKey stores slashes as arrows, and Key turns them back
 * into slashes on read. Equality compares the key, the kind (null matching empty) and the
 * ancestors in order, and hashing stays consistent with it by using only the path length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galtelix.Orm.Datastore;

public class StringKey : BaseKey, IEquatable<StringKey> {

	public static StringKey Get(string key, string kind, ICollection<IKey> ancestorPath) =>
		new() {
			Key = key,
			Kind = kind,
			AncestorPath = ancestorPath
		};

	public static StringKey Get(string key) => Get(key, null, ancestorPath: null);
	/// <summary>
	/// Null key under the given parent, which becomes the only ancestor.
	/// </summary>
	public static StringKey Get(IKey parent) => Get(null, null, new List<IKey> { parent });

	public static StringKey Get(string key, string kind) => Get(key, kind, ancestorPath: null);

	public static StringKey Get(string key, string kind, IKey parent) => Get(key, kind, new List<IKey> { parent });


	public static implicit operator StringKey(string key) {
		// Blank or whitespace text gives null instead of a key, so "  " never becomes a StringKey.
		return string.IsNullOrWhiteSpace(key) ? null : Get(key);
	}

	/// <summary>
	/// Gives null for a null key or a non-string Key instead of throwing.
	/// </summary>
	public static implicit operator string(StringKey key) => key?.Key as string;

	/// <summary>
	/// A null left side or a null Key equals only a null string.
	/// </summary>
	public static bool operator == (StringKey left, string right) => Equals((string) left?.Key, right);

	public static bool operator != (StringKey left, string right) => !(left == right);

	public static bool operator == (StringKey left, StringKey right) => Equals(left, right);

	public static bool operator != (StringKey left, StringKey right) => !Equals(left, right);

	public bool Equals(StringKey other) {
		if(other is null) {
			return false;
		}
		if(ReferenceEquals(this, other)) {
			return true;
		}
		// Ancestors are compared key by key, and a null kind equals an empty kind.
		return Equals(Key, other.Key) && string.Equals(Kind ?? string.Empty, other.Kind ?? string.Empty)
		                              && AncestorPath?.Count == other.AncestorPath?.Count && (AncestorPath == null || AncestorPath.SequenceEqual(other.AncestorPath));
	}

	public override bool Equals(object? obj) {
		if(obj is null) {
			return false;
		}

		if(ReferenceEquals(this, obj)) {
			return true;
		}

		// Requires the exact runtime type, so a subclass instance never equals a StringKey.
		return obj.GetType() == this.GetType() && Equals((StringKey) obj);
	}
	/// <summary>
	/// Hashes the ancestor count, not the collection, so equal keys with separate path lists hash
	/// alike.
	/// </summary>
	public override int GetHashCode() => HashCode.Combine(Key?.GetHashCode() ?? -189, (Kind ?? string.Empty).GetHashCode(), AncestorPath?.Count ?? 297) ^ 2716;

}
