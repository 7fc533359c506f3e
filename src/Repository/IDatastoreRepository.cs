/*
 * Non-generic repository contract in which every method takes the domain type as a type argument,
 * so one instance can serve any domain type. Writes come as insert, update and upsert, each for a
 * single model or a batch. Other methods look up and delete by key, and query by filter object, by
 * raw Filter, by ancestor, or for keys only. Paged queries take a limit and a continuation cursor
 * and return QueryResult, while the unpaged forms return a plain sequence. Every method accepts an
 * optional store namespace.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Google.Cloud.Datastore.V1;

namespace Galtelix.Orm.Datastore.Repository
{
    /// <summary>
    /// Implemented by DatastoreRepository, which the typed base repository creates from a
    /// connection when none is injected.
    /// </summary>
    public interface IDatastoreRepository
    {
        #region Write/Update Store
        /// <summary>
        /// Each write has a single-model and a batch form with identical namespace handling.
        /// </summary>
        Task InsertAsync<TDomain>(TDomain domainModel, string storeNamespace = null) where TDomain : class, IDomainModel;
        Task InsertAsync<TDomain>(IEnumerable<TDomain> domainModels, string storeNamespace = null) where TDomain : class, IDomainModel;
        Task UpdateAsync<TDomain>(TDomain domainModel, string storeNamespace = null) where TDomain : class, IDomainModel;
        Task UpdateAsync<TDomain>(IEnumerable<TDomain> domainModels, string storeNamespace = null) where TDomain : class, IDomainModel;
        Task UpsertAsync<TDomain>(TDomain domainModel, string storeNamespace = null) where TDomain : class, IDomainModel;
        Task UpsertAsync<TDomain>(IEnumerable<TDomain> domainModels, string storeNamespace = null) where TDomain : class, IDomainModel;

        #endregion

        #region Read/Query Store
        /// <summary>
        /// TDomain cannot be inferred from an IKey argument, so callers must supply it explicitly.
        /// </summary>
        Task<TDomain> GetByIdAsync<TDomain>(IKey id, string storeNamespace = null) where TDomain : class, IDomainModel;
        Task<IEnumerable<TDomain>> GetByIdAsync<TDomain>(IEnumerable<IKey> ids, string storeNamespace = null) where TDomain : class, IDomainModel;
        Task DeleteByIdAsync<TDomain>(IKey id, string storeNamespace = null) where TDomain : class, IDomainModel;
        /// <summary>
        /// The batch delete takes the same IKey sequence shape as the batch lookup.
        /// </summary>
        Task DeleteByIdAsync<TDomain>(IEnumerable<IKey> ids, string storeNamespace = null) where TDomain : class, IDomainModel;

        /// <summary>
        /// This is the only filter-object query that also takes a sort order.
        /// </summary>
        Task<QueryResult<TDomain>> QueryAsync<TDomain>(TDomain filterBy, IEnumerable<PropertyOrder> order = null, int? limit = null, IQueryResultCursor continueWith = null, string storeNamespace = null) where TDomain : class, IDomainModel;
        /// <summary>
        /// Filter has no default here, so callers wanting no filter must pass null explicitly.
        /// </summary>
        Task<QueryResult<TDomain>> QueryAsync<TDomain>(Filter filter, IEnumerable<PropertyOrder> order = null, int? limit = null, IQueryResultCursor continueWith = null, string storeNamespace = null) where TDomain : class, IDomainModel;

        Task<QueryResult<TDomain>> QueryAsync<TDomain>(TDomain filterBy, int? limit = null, IQueryResultCursor continueWith = null, string storeNamespace = null) where TDomain : class, IDomainModel;
        /// <summary>
        /// The two sequence-based forms take a limit but no cursor, so their results cannot be
        /// resumed. One takes raw Filters and the other takes filter objects.
        /// </summary>
        Task<IEnumerable<TDomain>> QueryAsync<TDomain>(IEnumerable<Filter> filterOrGroups, int? limit = null, string storeNamespace = null) where TDomain : class, IDomainModel;
        Task<IEnumerable<TDomain>> QueryAsync<TDomain>(TDomain filterBy, string storeNamespace = null) where TDomain : class, IDomainModel;
        Task<IEnumerable<TDomain>> QueryAsync<TDomain>(IEnumerable<TDomain> filterOrGroups, int? limit = null, string storeNamespace = null) where TDomain : class, IDomainModel;
        /// <summary>
        /// With no filter argument, this lists entities of the TDomain kind, and TDomain must be
        /// given explicitly.
        /// </summary>
        Task<IEnumerable<TDomain>> QueryAsync<TDomain>(string storeNamespace = null) where TDomain : class, IDomainModel;
        
        /// <summary>
        /// The ancestor-only form, which has no filter object and so leaves TDomain to be named
        /// explicitly by callers.
        /// </summary>
        Task<QueryResult<TDomain>> QueryByAncestorAsync<TDomain>(IKey ancestorKey, int? limit = null, IQueryResultCursor continueWith = null, string storeNamespace = null) where TDomain : class, IDomainModel;
        Task<QueryResult<TDomain>> QueryByAncestorAsync<TDomain>(IKey ancestorKey, TDomain filterBy, int? limit = null, IQueryResultCursor continueWith = null, string storeNamespace = null) where TDomain : class, IDomainModel;

		/// <summary>
		/// Keys-only counterpart of the ancestor query above, returning keys in a paged
		/// QueryResult.
		/// </summary>
		Task<QueryResult<IKey>> QueryByAncestorKeysOnlyAsync<TDomain>(IKey ancestorKey, TDomain filterBy, int? limit = null, IQueryResultCursor continueWith = null, string storeNamespace = null) where TDomain : class, IDomainModel;
		Task<QueryResult<IKey>> QueryKeysOnlyAsync<TDomain>(TDomain filterBy, int? limit = null, IQueryResultCursor continueWith = null, string storeNamespace = null) where TDomain : class, IDomainModel;
        Task<IEnumerable<IKey>> QueryKeysOnlyAsync<TDomain>(TDomain filterBy, string storeNamespace = null) where TDomain : class, IDomainModel;
        /// <summary>
        /// The unpaged keys-only forms return a plain IKey sequence.
        /// </summary>
        Task<IEnumerable<IKey>> QueryKeysOnlyAsync<TDomain>(string storeNamespace = null) where TDomain : class, IDomainModel;

        #endregion

        #region Filter
        /// <summary>
        /// Creates a builder whose Filter output fits the Filter-taking QueryAsync overload.
        /// </summary>
        IDatastoreObjectFilterBuilder<TDomain> CreateFilterBuilder<TDomain>(string storeNamespace = null) where TDomain : class, IDomainModel; 
        #endregion
    }
}
