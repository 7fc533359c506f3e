namespace Galtelix.Orm.Datastore;

/// <summary>
/// Common type of the per-domain builders, so one cache can hold them all.
/// </summary>
public interface IDatastoreObjectBuilder {
}
