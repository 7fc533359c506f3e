using System;
using System.Collections.Generic;
using System.Reflection;

namespace Galtelix.Orm.Datastore;

/// <summary>
/// Reads and writes one property of a type.
/// </summary>
public class Accessors {
	private readonly PropertyInfo _property;

	public Accessors(PropertyInfo property) {
		_property = property;
	}

	public Type Type => _property.PropertyType;

	public IEnumerable<CustomAttributeData> CustomAttributes => _property.CustomAttributes;

	public object Get(object obj) => _property.GetValue(obj);

	/// <summary>
	/// Converts a value read from the datastore to the property's type where they differ, e.g. an
	/// int to an enum, a long to an int or a double to a float.
	/// </summary>
	public void Set(object obj, object value) => _property.SetValue(obj, ConvertTo(value, Type));

	internal static object ConvertTo(object value, Type type) {
		var targetType = Nullable.GetUnderlyingType(type) ?? type;
		if(value == null || targetType.IsInstanceOfType(value)) {
			return value;
		}

		return targetType.IsEnum
			       ? Enum.ToObject(targetType, value)
			       : Convert.ChangeType(value, targetType);
	}
}
