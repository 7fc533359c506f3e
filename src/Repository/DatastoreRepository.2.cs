/*
 * Typed base repository that fixes the domain type and key type, so callers need not pass generic
 * arguments. Every member forwards to one non-generic IDatastoreRepository, which does the
 * Datastore work. That inner repository is chosen once at construction: either injected directly,
 * or created from a connection, optionally with a policy. Store namespaces are passed through
 * unchanged, and this class does not check them. Most members are virtual, so a subclass can wrap
 * or replace single operations.
 */
using Google.Cloud.Datastore.V1;
using System.Collections.Generic;
using System.Threading.Tasks;
using Galtelix.Orm.Datastore.Connection;

namespace Galtelix.Orm.Datastore.Repository
{
    /// <summary>
    /// TKey must be a class implementing IKey, so any TKey can go wherever the inner repository
    /// expects an IKey.
    /// </summary>
    public abstract class DatastoreRepository<TDomain, TKey> : IDatastoreRepository<TDomain, TKey> where TDomain : class, IDomainModel where TKey : class, IKey
    {
        /// <summary>
        /// Set only in the constructors, and every operation goes through it.
        /// </summary>
        private readonly IDatastoreRepository _repository;

        /// <summary>
        /// There is no null check here, so a null repository fails only when an operation is first
        /// called.
        /// </summary>
        protected DatastoreRepository(IDatastoreRepository repository)
        {
            _repository = repository;
        }
        /// <summary>
        /// Creates a DatastoreRepository bound to the connection, without passing any policy.
        /// </summary>
        protected DatastoreRepository(IDatastoreConnection connection)
        {
            _repository = new DatastoreRepository(connection);
        }
        /// <summary>
        /// The policy is handed to the inner repository unchanged.
        /// </summary>
        protected DatastoreRepository(IDatastoreConnection connection, DatastoreRepositoryPolicy policy)
        {
            _repository = new DatastoreRepository(connection, policy);
        }

        public virtual Task InsertAsync(TDomain domainModel, string storeNamespace = null)
        {
            return _repository.InsertAsync(domainModel, storeNamespace);
        }

        public virtual Task InsertAsync(IEnumerable<TDomain> domainModels, string storeNamespace = null)
        {
            return _repository.InsertAsync(domainModels, storeNamespace);
        }

        public virtual Task UpdateAsync(TDomain domainModel, string storeNamespace = null)
        {
            return _repository.UpdateAsync(domainModel, storeNamespace);
        }

        public virtual Task UpdateAsync(IEnumerable<TDomain> domainModels, string storeNamespace = null)
        {
            return _repository.UpdateAsync(domainModels, storeNamespace);
        }

        public virtual Task UpsertAsync(TDomain domainModel, string storeNamespace = null)
        {
            return _repository.UpsertAsync(domainModel, storeNamespace);
        }

        public virtual Task UpsertAsync(IEnumerable<TDomain> domainModels, string storeNamespace = null)
        {
            return _repository.UpsertAsync(domainModels, storeNamespace);
        }

        public virtual Task<TDomain> GetByIdAsync(TKey id, string storeNamespace = null)
        {
            // The type argument must be explicit because TDomain cannot be inferred from a key
            // argument.
            return _repository.GetByIdAsync<TDomain>(id, storeNamespace);
        }

        public virtual Task<IEnumerable<TDomain>> GetByIdAsync(IEnumerable<TKey> ids, string storeNamespace = null)
        {
            // IEnumerable<TKey> converts to IEnumerable<IKey> through covariance, which works only
            // because TKey is constrained to a reference type.
            return _repository.GetByIdAsync<TDomain>(ids, storeNamespace);
        }

        public virtual Task DeleteByIdAsync(TKey id, string storeNamespace = null)
        {
            // The explicit TDomain tells the inner repository which domain type the delete
            // targets, since the key alone does not carry it.
            return _repository.DeleteByIdAsync<TDomain>(id, storeNamespace);
        }

        public virtual Task DeleteByIdAsync(IEnumerable<TKey> ids, string storeNamespace = null)
        {
            return _repository.DeleteByIdAsync<TDomain>(ids, storeNamespace);
        }

        public virtual Task<QueryResult<TDomain>> QueryAsync(TDomain filterBy, int? limit = null, IQueryResultCursor continueWith = null, string storeNamespace = null)
        {
            // Because limit is an int?, this call cannot bind to the overload whose second
            // parameter is a PropertyOrder sequence, so it resolves to the filter-object, limit
            // and cursor form.
            return _repository.QueryAsync(filterBy, limit, continueWith, storeNamespace);
        }

        public virtual Task<QueryResult<TDomain>> QueryAsync(Filter filter = null, IEnumerable<PropertyOrder> order = null, int? limit = null, IQueryResultCursor continueWith = null, string storeNamespace = null)
        {
            // Here filter defaults to null even though the interface parameter has no default, and
            // a null is passed straight through. The type argument is explicit because a Filter
            // carries no domain type.
            return _repository.QueryAsync<TDomain>(filter, order, limit, continueWith, storeNamespace);
        }
        /// <summary>
        /// Generic over T rather than TDomain, so a subclass can query a domain type other than its
        /// own. It returns a plain sequence with no cursor, so a limited result cannot be resumed.
        /// </summary>
        public virtual Task<IEnumerable<T>> QueryAsync<T>(IEnumerable<T> filterOrGroups, int? limit = null, string storeNamespace = null) where T: class, IDomainModel
        {
            return _repository.QueryAsync(filterOrGroups, limit, storeNamespace);
        }

        public virtual Task<QueryResult<TDomain>> QueryByAncestorAsync(IKey ancestorKey, int? limit = null, IQueryResultCursor continueWith = null, string storeNamespace = null)
        {
            // The cast both supplies the type argument, which a bare null could not infer, and
            // selects the inner overload that takes a filter object.
            return _repository.QueryByAncestorAsync(ancestorKey, (TDomain)null, limit, continueWith, storeNamespace);
        }

        public virtual Task<QueryResult<TDomain>> QueryByAncestorAsync(IKey ancestorKey, TDomain filterBy, int? limit = null, IQueryResultCursor continueWith = null, string storeNamespace = null)
        {
            return _repository.QueryByAncestorAsync(ancestorKey, filterBy, limit, continueWith, storeNamespace);
        }

        /// <summary>
        /// Query datastore based on object properties uer
        /// </summary>
        /// <returns>List of entities available. Empty list if no entities were found</returns>
        public virtual Task<IEnumerable<TDomain>> QueryAsync(TDomain filterBy, string storeNamespace = null)
        {
            // Unpaged form with no limit or cursor, unlike the overload that returns QueryResult.
            return _repository.QueryAsync(filterBy, storeNamespace);
        }
        /// <summary>
        /// Query datastore for all entities of the domain kind
        /// </summary>
        /// <returns>List of entities available. Empty list if no entities were found</returns>
        public virtual Task<IEnumerable<TDomain>> QueryAsync(string storeNamespace = null)
        {
            // With only a namespace string, TDomain must be given explicitly.
            return _repository.QueryAsync<TDomain>(storeNamespace);
        }

        /// <summary>
        /// Query datastore based on object properties user and returns only the keys
        /// </summary>
        public Task<QueryResult<IKey>> QueryKeysOnlyAsync(TDomain filterBy, int? limit = null, IQueryResultCursor continueWith = null, string storeNamespace = null)
        {
            // The keys-only members are not virtual, unlike the entity queries, so a subclass
            // cannot override them.
            return _repository.QueryKeysOnlyAsync(filterBy, limit, continueWith, storeNamespace);
        }
        /// <summary>
        /// Query datastore based on object properties user
        /// </summary>
        /// <returns>List of entities available. Empty list if no entities were found</returns>
        public Task<IEnumerable<IKey>> QueryKeysOnlyAsync(TDomain filterBy, string storeNamespace = null)
        {
            // Returns a plain key sequence with no cursor for paging.
            return _repository.QueryKeysOnlyAsync(filterBy, storeNamespace);
        }
        /// <summary>
        /// Query datastore for the keys of all entities of the domain kind
        /// </summary>
        public Task<IEnumerable<IKey>> QueryKeysOnlyAsync(string storeNamespace = null)
        {
            // TDomain is passed explicitly so the inner repository knows which domain type's keys
            // to list.
            return _repository.QueryKeysOnlyAsync<TDomain>(storeNamespace);
        }
        /// <summary>
        /// Query datastore based on object properties user and returns only the keys descendant of ancestorKey
        /// </summary>
        public Task<QueryResult<IKey>> QueryByAncestorKeysOnlyAsync(IKey ancestorKey, TDomain filterBy, int? limit = null, IQueryResultCursor continueWith = null, string storeNamespace = null)
        {
            // Combines the ancestor constraint with the filter object and pages with limit and
            // cursor, returning keys instead of entities.
            return _repository.QueryByAncestorKeysOnlyAsync(ancestorKey, filterBy, limit, continueWith, storeNamespace);
        }

        public IDatastoreObjectFilterBuilder<TDomain> CreateFilterBuilder(string storeNamespace = null)
        {
            // The returned builder produces Filter values that the Filter-taking QueryAsync
            // overload accepts.
            return _repository.CreateFilterBuilder<TDomain>(storeNamespace);
        }
    }
}
