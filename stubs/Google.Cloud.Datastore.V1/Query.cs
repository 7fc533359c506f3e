// Stand-in for Google.Cloud.Datastore.V1 (not served here): queries, filters, orders and results.
using System;
using System.Collections.Generic;
using System.Linq;
using Google.Protobuf;

namespace Google.Cloud.Datastore.V1;

public sealed class Query {
	public Query(string kind) {
		Kind = kind;
	}

	internal string Kind { get; }

	public int? Limit { get; set; }

	public Filter Filter { get; set; }

	public List<PropertyOrder> Order { get; } = new();

	/// <summary>
	/// The properties returned; "__key__" alone asks for keys only.
	/// </summary>
	public List<string> Projection { get; } = new();

	public ByteString StartCursor { get; set; }
}

public sealed class PropertyOrder {
	public PropertyOrder(string property, bool descending = false) {
		Property = property;
		Descending = descending;
	}

	public string Property { get; }

	public bool Descending { get; }
}

public sealed class Filter {
	private readonly Func<Entity, bool> _matches;

	private Filter(Func<Entity, bool> matches) {
		_matches = matches;
	}

	internal bool Matches(Entity entity) => _matches(entity);

	/// <summary>
	/// An array property matches when one of its items is equal.
	/// </summary>
	public static Filter Equal(string property, Value value) =>
		new(entity => entity.Find(property) is { } found
		              && (Value.AreEqual(found, value)
		                  || found.ArrayValue?.Values.Any(item => Value.AreEqual(item, value)) == true));

	public static Filter And(IEnumerable<Filter> filters) {
		var all = filters.ToArray();
		return new Filter(entity => all.All(filter => filter.Matches(entity)));
	}

	public static Filter And(params Filter[] filters) => And((IEnumerable<Filter>) filters);

	public static Filter HasAncestor(Key ancestor) => new(entity => entity.Key.HasAncestor(ancestor));
}

public sealed class DatastoreQueryResults {
	public IReadOnlyList<Entity> Entities { get; internal init; }

	/// <summary>
	/// Resumes after the last entity returned.
	/// </summary>
	public ByteString EndCursor { get; internal init; }

	public QueryResultBatch.Types.MoreResultsType MoreResults { get; internal init; }
}

public static class QueryResultBatch {
	public static class Types {
		public enum MoreResultsType {
			NoMoreResults,
			MoreResultsAfterLimit
		}
	}
}
