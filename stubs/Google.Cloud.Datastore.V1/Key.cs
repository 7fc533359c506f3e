// Stand-in for Google.Cloud.Datastore.V1 (not served here): keys and the factory that builds them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Google.Cloud.Datastore.V1;

public sealed class Key {
	/// <summary>
	/// From the root down; the last element is the entity's own.
	/// </summary>
	public List<Types.PathElement> Path { get; } = new();

	internal bool IsComplete => Path.Count > 0 && Path[^1].IdTypeCase != Types.PathElement.IdTypeOneofCase.None;

	internal Key WithId(long id) {
		var key = new Key();
		key.Path.AddRange(Path.Take(Path.Count - 1));
		key.Path.Add(new Types.PathElement { Kind = Path[^1].Kind, Id = id });
		return key;
	}

	internal bool HasAncestor(Key ancestor) =>
		ancestor.Path.Count <= Path.Count && ancestor.Path.Select((element, i) => element.SameAs(Path[i])).All(same => same);

	/// <summary>
	/// Path order: kind, then ids before names, then id or name; a parent before its children.
	/// </summary>
	internal static int Compare(Key left, Key right) {
		for(var i = 0; i < Math.Min(left.Path.Count, right.Path.Count); i++) {
			var a = left.Path[i];
			var b = right.Path[i];
			var result = string.CompareOrdinal(a.Kind, b.Kind);
			if(result == 0) result = a.IdTypeCase.CompareTo(b.IdTypeCase);
			if(result == 0) result = a.Id.CompareTo(b.Id);
			if(result == 0) result = string.CompareOrdinal(a.Name, b.Name);
			if(result != 0) return result;
		}
		return left.Path.Count.CompareTo(right.Path.Count);
	}

	/// <summary>
	/// Distinct for distinct keys: the path as JSON, ids as numbers and names as strings.
	/// </summary>
	public override string ToString() =>
		JsonSerializer.Serialize(Path.Select(p => p.IdTypeCase switch {
			Types.PathElement.IdTypeOneofCase.Id => new object[] { p.Kind, p.Id },
			Types.PathElement.IdTypeOneofCase.Name => new object[] { p.Kind, p.Name },
			_ => new object[] { p.Kind }
		}));

	public static class Types {
		public sealed class PathElement {
			private long _id;
			private string _name = "";

			public enum IdTypeOneofCase {
				None,
				Id,
				Name
			}

			public string Kind { get; set; } = "";

			public IdTypeOneofCase IdTypeCase { get; private set; }

			public long Id {
				get => IdTypeCase == IdTypeOneofCase.Id ? _id : 0;
				set {
					_id = value;
					IdTypeCase = IdTypeOneofCase.Id;
				}
			}

			public string Name {
				get => IdTypeCase == IdTypeOneofCase.Name ? _name : "";
				set {
					_name = value;
					IdTypeCase = IdTypeOneofCase.Name;
				}
			}

			internal bool SameAs(PathElement other) =>
				Kind == other.Kind && IdTypeCase == other.IdTypeCase && Id == other.Id && Name == other.Name;
		}
	}
}

public sealed class KeyFactory {
	private readonly Key _parent;
	private readonly string _kind;

	public KeyFactory(Key parent, string kind) {
		_parent = parent;
		_kind = kind;
	}

	public Key CreateKey(long id) => Create(new Key.Types.PathElement { Kind = _kind, Id = id });

	public Key CreateKey(string name) => Create(new Key.Types.PathElement { Kind = _kind, Name = name });

	public Key CreateIncompleteKey() => Create(new Key.Types.PathElement { Kind = _kind });

	private Key Create(Key.Types.PathElement element) {
		var key = new Key();
		if(_parent != null) {
			key.Path.AddRange(_parent.Path);
		}
		key.Path.Add(element);
		return key;
	}
}
