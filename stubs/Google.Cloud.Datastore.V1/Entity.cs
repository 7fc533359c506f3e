// Stand-in for Google.Cloud.Datastore.V1 (not served here): entities and their property values.
using System;
using System.Collections.Generic;
using System.Linq;
using Google.Protobuf.WellKnownTypes;

namespace Google.Cloud.Datastore.V1;

public sealed class Entity {
	public Key Key { get; set; }

	public Dictionary<string, Value> Properties { get; } = new();

	/// <summary>
	/// The value at a dotted path into embedded entities (Address.City), or null where it is
	/// missing or not indexed.
	/// </summary>
	internal Value Find(string path) {
		Value value = null;
		var properties = Properties;
		foreach(var name in path.Split('.')) {
			if(properties == null || !properties.TryGetValue(name, out value) || value.ExcludeFromIndexes) {
				return null;
			}
			properties = value.EntityValue?.Properties;
		}
		return value;
	}

	internal Entity Copy(Key key, Func<string, bool> keepProperty) {
		var copy = new Entity { Key = key };
		foreach(var property in Properties.Where(p => keepProperty(p.Key))) {
			copy.Properties.Add(property.Key, property.Value);
		}
		return copy;
	}
}

public sealed class ArrayValue {
	public List<Value> Values { get; } = new();
}

public sealed class Value {
	private object _value;

	public enum ValueTypeOneofCase {
		None,
		NullValue,
		BooleanValue,
		IntegerValue,
		DoubleValue,
		TimestampValue,
		KeyValue,
		StringValue,
		EntityValue,
		ArrayValue
	}

	public ValueTypeOneofCase ValueTypeCase { get; private set; }

	public bool ExcludeFromIndexes { get; set; }

	public bool IsNull => ValueTypeCase == ValueTypeOneofCase.NullValue;

	public NullValue NullValue {
		get => Get(ValueTypeOneofCase.NullValue, default(NullValue));
		set => Set(ValueTypeOneofCase.NullValue, value);
	}

	public bool BooleanValue {
		get => Get(ValueTypeOneofCase.BooleanValue, false);
		set => Set(ValueTypeOneofCase.BooleanValue, value);
	}

	public long IntegerValue {
		get => Get(ValueTypeOneofCase.IntegerValue, 0L);
		set => Set(ValueTypeOneofCase.IntegerValue, value);
	}

	public double DoubleValue {
		get => Get(ValueTypeOneofCase.DoubleValue, 0d);
		set => Set(ValueTypeOneofCase.DoubleValue, value);
	}

	public Timestamp TimestampValue {
		get => Get<Timestamp>(ValueTypeOneofCase.TimestampValue, null);
		set => Set(ValueTypeOneofCase.TimestampValue, value);
	}

	public Key KeyValue {
		get => Get<Key>(ValueTypeOneofCase.KeyValue, null);
		set => Set(ValueTypeOneofCase.KeyValue, value);
	}

	public string StringValue {
		get => Get(ValueTypeOneofCase.StringValue, "");
		// This stub stores a null string as a StringValue; the library's generated setter throws
		// ArgumentNullException instead.
		set => Set(ValueTypeOneofCase.StringValue, value);
	}

	public Entity EntityValue {
		get => Get<Entity>(ValueTypeOneofCase.EntityValue, null);
		// Setting null here records the EntityValue case, and the other message-typed values
		// behave the same way; in the library a null message clears the case to None.
		set => Set(ValueTypeOneofCase.EntityValue, value);
	}

	public ArrayValue ArrayValue {
		get => Get<ArrayValue>(ValueTypeOneofCase.ArrayValue, null);
		set => Set(ValueTypeOneofCase.ArrayValue, value);
	}

	/// <summary>
	/// Only strings convert implicitly in this stub; the library's Value also converts implicitly
	/// from numbers, booleans, keys, entities, timestamps and more.
	/// </summary>
	public static implicit operator Value(string value) => new() { StringValue = value };

	private T Get<T>(ValueTypeOneofCase valueCase, T fallback) => ValueTypeCase == valueCase ? (T) _value : fallback;

	private void Set(ValueTypeOneofCase valueCase, object value) {
		ValueTypeCase = valueCase;
		_value = value;
	}

	/// <summary>
	/// Same type and same content; arrays item by item, entities property by property.
	/// </summary>
	internal static bool AreEqual(Value left, Value right) {
		if(left.ValueTypeCase != right.ValueTypeCase) {
			return false;
		}
		return left.ValueTypeCase switch {
			ValueTypeOneofCase.KeyValue => left.KeyValue.ToString() == right.KeyValue.ToString(),
			ValueTypeOneofCase.ArrayValue => left.ArrayValue.Values.Count == right.ArrayValue.Values.Count
			                                 && left.ArrayValue.Values.Zip(right.ArrayValue.Values).All(p => AreEqual(p.First, p.Second)),
			ValueTypeOneofCase.EntityValue => left.EntityValue.Properties.Count == right.EntityValue.Properties.Count
			                                  && left.EntityValue.Properties.All(p => right.EntityValue.Properties.TryGetValue(p.Key, out var other) && AreEqual(p.Value, other)),
			_ => Equals(left._value, right._value)
		};
	}

	/// <summary>
	/// Sort order: by type first (integers and doubles together as numbers), then by content.
	/// </summary>
	internal static int Compare(Value left, Value right) {
		if(left._value is long or double && right._value is long or double) {
			return Convert.ToDouble(left._value).CompareTo(Convert.ToDouble(right._value));
		}
		if(left.ValueTypeCase != right.ValueTypeCase) {
			return left.ValueTypeCase.CompareTo(right.ValueTypeCase);
		}
		return left.ValueTypeCase switch {
			ValueTypeOneofCase.StringValue => string.CompareOrdinal(left.StringValue, right.StringValue),
			ValueTypeOneofCase.KeyValue => Key.Compare(left.KeyValue, right.KeyValue),
			ValueTypeOneofCase.TimestampValue => left.TimestampValue.CompareTo(right.TimestampValue),
			_ => left._value is IComparable comparable ? comparable.CompareTo(right._value) : 0
		};
	}
}
