/*
 * Wraps a numeric key with an optional kind and ancestor path, built through the Get overloads or
 * by implicit conversion from long. Equality compares the key, the kind (null matching empty) and
 * the ancestors in order, and hashing stays consistent with it by using only the path length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galtelix.Orm.Datastore;

public class LongKey : BaseKey {

	public static LongKey Get(long key, string kind, ICollection<IKey> ancestorPath) =>
		new LongKey {
			Key = key,
			Kind = kind,
			AncestorPath = ancestorPath
		};

	public static LongKey Get(long key) => Get(key, null, ancestorPath: null);
	/// <summary>
	/// Key 0 under the given parent, which becomes the only ancestor.
	/// </summary>
	public static LongKey Get(IKey parent) => Get(0, null, new List<IKey> { parent });

	public static LongKey Get(long key, string kind) => Get(key, kind, ancestorPath: null);

	public static LongKey Get(long key, string kind, IKey parent) => Get(key, kind, new List<IKey> { parent });

	public static implicit operator LongKey(long key) => Get(key);

	/// <summary>
	/// Throws on a null key or a null Key, and unboxing fails if Key holds anything but a boxed
	/// long.
	/// </summary>
	public static implicit operator long(LongKey key) => key?.Key == null ? throw new ArgumentNullException(nameof(key)) : (long) key.Key;

	/// <summary>
	/// Compares text forms, so LongKey 42 equals "42", and a null left side equals only a null
	/// string.
	/// </summary>
	public static bool operator == (LongKey left, string right) => Equals(left?.Key?.ToString(), right);

	public static bool operator != (LongKey left, string right) => !(left == right);

	public static bool operator == (LongKey left, LongKey right) => Equals(left, right);

	public static bool operator != (LongKey left, LongKey right) => !Equals(left, right);

	public bool Equals(LongKey other) {
		if(other is null) {
			return false;
		}
		if(ReferenceEquals(this, other)) {
			return true;
		}
		// Ancestors are compared key by key, and a null kind equals an empty kind.
		return Equals(Key, other.Key) && string.Equals(Kind ??string.Empty, other.Kind??string.Empty) && AncestorPath?.Count == other.AncestorPath?.Count && (AncestorPath == null || AncestorPath.SequenceEqual(other.AncestorPath));
	}

	public override bool Equals(object? obj) {
		if(obj is null) {
			return false;
		}

		if(ReferenceEquals(this, obj)) {
			return true;
		}

		// Requires the exact runtime type, so a subclass instance never equals a LongKey.
		return obj.GetType() == this.GetType() && Equals((LongKey) obj);
	}
	/// <summary>
	/// Hashes the ancestor count, not the collection, so equal keys with separate path lists hash
	/// alike.
	/// </summary>
	public override int GetHashCode() => HashCode.Combine(Key?.GetHashCode() ?? -32764, (Kind ?? string.Empty).GetHashCode(), AncestorPath?.Count ?? 297) ^ 8752;
}
