namespace Galtelix.Orm.Datastore;

/// <summary>
/// Marks a class that maps to a datastore entity, or that is embedded in one and filtered by its
/// properties (Parent.Child).
/// </summary>
public interface IDomainModel {
}
