using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Galtelix.Orm.Datastore;

/// <summary>
/// Builds and caches the metadata of the root domain type and of every type found under it.
/// </summary>
public class TypesMetadataBuilder {
	private readonly Dictionary<Type, TypeMetadata> _cache = new();

	public TypesMetadataBuilder(Type rootType) {
		GetTypeMetadata(rootType);
	}

	/// <summary>
	/// Turns an InheritedClassType name back into its type.
	/// </summary>
	public Type GetInheritedType(string inheritedClassType) => Type.GetType(inheritedClassType, throwOnError: true);

	public TypeMetadata GetTypeMetadata(Type type) {
		lock(_cache) {
			if(!_cache.TryGetValue(type, out var metadata)) {
				metadata = BuildTypeMetadata(type);
				_cache.Add(type, metadata);
			}
			return metadata;
		}
	}

	private static TypeMetadata BuildTypeMetadata(Type type) {
		var itemsType = GetItemsType(type);
		if(itemsType != null) {
			// An interface property gets a List<T>, which fits it.
			var listType = type.IsInterface ? typeof(List<>).MakeGenericType(itemsType) : type;
			return new ListMetadata { ItemsType = itemsType, Constructor = () => Activator.CreateInstance(listType) };
		}

		var metadata = new TypeMetadata {
			Constructor = () => Activator.CreateInstance(type),
			InheritedClassType = type.IsClass && type.BaseType != null && type.BaseType != typeof(object)
				                     ? $"{type.FullName}, {type.Assembly.GetName().Name}"
				                     : string.Empty
		};
		foreach(var property in type.GetProperties().Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)) {
			metadata.PropertiesInfo[property.Name] = new Accessors(property);
		}
		return metadata;
	}

	/// <summary>
	/// The item type of a collection type, or null for any other type.
	/// </summary>
	private static Type GetItemsType(Type type) {
		if(type == typeof(string) || !typeof(IEnumerable).IsAssignableFrom(type)) {
			return null;
		}
		return type.GetInterfaces().Append(type)
			       .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))
			       ?.GetGenericArguments()[0] ?? typeof(object);
	}
}
