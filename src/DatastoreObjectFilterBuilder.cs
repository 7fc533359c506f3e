/*
 * Binds a Datastore database to the object builder for one domain type, so callers can turn a
 * sample object into a Datastore filter without passing the database each time.
 */
namespace Galtelix.Orm.Datastore;

/// <inheritdoc />
public class DatastoreObjectFilterBuilder<TDomain> : IDatastoreObjectFilterBuilder<TDomain>
	where TDomain : class, IDomainModel {


	private readonly Google.Cloud.Datastore.V1.DatastoreDb        _db;
	private readonly DatastoreObjectBuilder<TDomain> _objectBuilder;

	/// <summary>
	/// Internal, so instances come only from code in this assembly.
	/// </summary>
	internal DatastoreObjectFilterBuilder(Google.Cloud.Datastore.V1.DatastoreDb db, DatastoreObjectBuilder<TDomain> objectBuilder) {
		_db = db;
		_objectBuilder = objectBuilder;
	}

	/// <inheritdoc />
	public Google.Cloud.Datastore.V1.Filter BuildFilterByObject(object obj, bool includeEmptyValueTypesAsFilter = false) {
		// Value-type defaults count as absent unless told otherwise.
		return _objectBuilder.BuildFilterByObject(_db, obj, includeEmptyValueTypesAsFilter);
	}
}
