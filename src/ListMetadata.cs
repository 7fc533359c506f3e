using System;
using System.Collections;

namespace Galtelix.Orm.Datastore;

/// <summary>
/// Metadata of a collection type; its Constructor makes a list that fits a property of that type.
/// </summary>
public class ListMetadata : TypeMetadata {
	public Type ItemsType { get; init; }

	public void AddItem(object list, object item) => ((IList) list).Add(Accessors.ConvertTo(item, ItemsType));
}
