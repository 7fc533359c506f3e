using System;

namespace Galtelix.Orm.Datastore;

/// <summary>
///     If set on a string/entity property, then the column will NOT be indexed for query performance.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class ExcludeIndexAttribute : Attribute {
}
