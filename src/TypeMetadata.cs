using System;
using System.Collections.Generic;

namespace Galtelix.Orm.Datastore;

/// <summary>
/// What the builders need to read, write and create an object of one type.
/// </summary>
public class TypeMetadata {
	/// <summary>
	/// The public read/write properties by name.
	/// </summary>
	public Dictionary<string, Accessors> PropertiesInfo { get; } = new();

	/// <summary>
	/// Makes an empty instance.
	/// </summary>
	public Func<object> Constructor { get; init; }

	/// <summary>
	/// For a class that derives from another class, the name that
	/// TypesMetadataBuilder.GetInheritedType turns back into this type; empty otherwise.
	/// </summary>
	public string InheritedClassType { get; init; } = string.Empty;
}
