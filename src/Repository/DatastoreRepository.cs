using Google.Api.Gax.Grpc;
using Google.Apis.Util;
using Google.Cloud.Datastore.V1;
using Google.Protobuf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galtelix.Orm.Datastore.Connection;

namespace Galtelix.Orm.Datastore.Repository
{
    public class DatastoreRepository : IDatastoreRepository
    {
        private readonly DatastoreRepositoryPolicy _policy;
        private readonly IDatastoreConnection _connection;
        private const int LimitLookup = 1000;
        private const int LimitCommit = 500;
        private readonly DatastoreObjectBuilderFactory _builderFactory = new DatastoreObjectBuilderFactory();

        /// <summary>
        /// Constructor of the class.
        /// </summary>
        /// <param name="connection">The <see cref="IDatastoreConnection"/> to be used by the repository.</param>
        /// <inheritdoc cref="IDatastoreRepository"/>
        public DatastoreRepository(IDatastoreConnection connection)
        {
            this._connection = connection;
        }

        /// <summary>
        /// Constructor of the class.
        /// </summary>
        /// <param name="policy">The <see cref="DatastoreRepositoryPolicy"/> enabling strict rules.</param>
        /// <inheritdoc cref="IDatastoreRepository"/>
        public DatastoreRepository(IDatastoreConnection connection, DatastoreRepositoryPolicy policy)
        {
            this._connection = connection;
            this._policy = policy;
        }

        private DatastoreDb CreateDatastore(string? storeNamespace = null) => 
            DatastoreDb.Create(_connection.ProjectId, storeNamespace ?? string.Empty, this._connection.Client);

        private void ComplyWithPolicyOrThrowException(string? storeNamespace)
        {
            if (_policy == DatastoreRepositoryPolicy.StoreNamespaceMandatoryValidation && string.IsNullOrWhiteSpace(storeNamespace))
                throw new StoreNamespaceValidationException("An empty storeNamespace is not allowed when the StoreNamespaceMandatoryValidation policy is in effect.");
        }



        /// <summary>
        /// Runs the action once per slice of at most limit items, in order, awaiting each slice
        /// before the next. The input is turned into an array once so the source is enumerated only
        /// a single time. For example, 1201 items with a limit of 500 give Ceiling(1201 / 500) = 3
        /// steps of 500, 500 and 201 items. An empty input gives zero steps, so the action is never
        /// called. Each slice is sent on its own, so if a later slice fails, earlier slices stay
        /// committed.
        /// </summary>
        private static async Task ExecuteInSteps<T>(IEnumerable<T> collection, int limit, Func<IEnumerable<T>, Task> executeTask)
        {
            var arrayCollection = collection as T[] ?? collection.ToArray();
            // Decimal division keeps the fraction, so Ceiling rounds a partial last slice up
            // instead of dropping it.
            var steps = (int)Math.Ceiling(arrayCollection.LongCount() / (decimal)limit);

            for (var i = 0; i < steps; i++)
            {
                var collectionPart = arrayCollection.Skip(i * limit).Take(limit);

                if (executeTask != null)
                    await executeTask(collectionPart);
            }
        }

        /// <summary>
        /// Same slicing as the overload above, but it collects each slice's results in slice order.
        /// An empty input returns an empty list.
        /// </summary>
        private static async Task<IEnumerable<T2>> ExecuteInSteps<T, T2>(IEnumerable<T> collection, int limit, Func<IEnumerable<T>, Task<IEnumerable<T2>>> executeTask)
        {
            var result = new List<T2>();
            var arrayCollection = collection as T[] ?? collection.ToArray();

            var steps = (int)Math.Ceiling(arrayCollection.LongCount() / (decimal)limit);

            for (var i = 0; i < steps; i++)
            {
                var collectionPart = arrayCollection.Skip(i * limit).Take(limit);

                if (executeTask != null)
                    result.AddRange(await executeTask(collectionPart));
            }

            return result;
        }



        /// <summary>
        /// Inserts a domain entity as an exclusive insert.
        /// </summary>
        /// <typeparam name="TDomain">The domain entity type. Must implement <see cref="IDomainModel"/>.</typeparam>
        /// <param name="domainModel">The domain entity.</param>
        /// <param name="storeNamespace">Partition the datastore in namespaces.</param>
        public Task InsertAsync<TDomain>(TDomain domainModel, string? storeNamespace = null)
            where TDomain : class, IDomainModel => this.InsertAsync(new[] { domainModel }, storeNamespace);




        /// <summary>
        /// Inserts a collection of domain entities as an exclusive insert.
        /// </summary>
        /// <typeparam name="TDomain">The domain entity type. Must implement <see cref="IDomainModel"/>.</typeparam>
        /// <param name="domainModels">The collection of domain entities.</param>
        /// <param name="storeNamespace">Partition the datastore in namespaces.</param>
        public Task InsertAsync<TDomain>(IEnumerable<TDomain> domainModels, string? storeNamespace = null)
            where TDomain : class, IDomainModel
        {
            ComplyWithPolicyOrThrowException(storeNamespace);

            var db = CreateDatastore(storeNamespace);

            // The input is held as an array so the index i below points at the same object whose
            // entity sat at position i. The returned keys line up with the entities by position,
            // and each generated key is written back onto its own domain object.
            async Task ExecuteCommit(IEnumerable<TDomain> col)
            {
                var arrayCollection = col as TDomain[] ?? col.ToArray();

                var entities = arrayCollection.Select(e => this._builderFactory.Create<TDomain>()
                    .BuildEntity(db, e)).ToArray();
                var keys = await db.InsertAsync(entities);

                // populateKeyFinalId is true only here on insert. Upsert passes false.
                for (var i = 0; i < keys.Count; i++)
                {
                    this._builderFactory.Create<TDomain>()
                        .SetDomainKey(arrayCollection.ElementAt(i), keys[i], populateKeyFinalId: true);
                }
            }

            // Commit batches hold at most LimitCommit (500) entities each.
            return ExecuteInSteps(domainModels, LimitCommit, ExecuteCommit);
        }



        /// <summary>
        /// Inserts a domain entity as an exclusive update.
        /// </summary>
        /// <typeparam name="TDomain">The domain entity type. Must implement <see cref="IDomainModel"/>.</typeparam>
        /// <param name="domainModel">The domain entity.</param>
        /// <param name="storeNamespace">Partition the datastore in namespaces.</param>
        public Task UpdateAsync<TDomain>(TDomain domainModel, string? storeNamespace = null)
            where TDomain : class, IDomainModel => this.UpdateAsync(new[] { domainModel }, storeNamespace);




        /// <summary>
        /// Inserts a collection of domain entities as an exclusive update.
        /// </summary>
        /// <typeparam name="TDomain">The domain entity type. Must implement <see cref="IDomainModel"/>.</typeparam>
        /// <param name="domainModels">The collection of domain entities.</param>
        /// <param name="storeNamespace">Partition the datastore in namespaces.</param>
        public Task UpdateAsync<TDomain>(IEnumerable<TDomain> domainModels, string? storeNamespace = null)
            where TDomain : class, IDomainModel
        {
            ComplyWithPolicyOrThrowException(storeNamespace);

            var db = CreateDatastore(storeNamespace);

            // Nothing is written back after an update, because the keys already exist on the
            // objects.
            async Task ExecuteCommit(IEnumerable<TDomain> col)
            {
                var entities = col.Select(e => this._builderFactory.Create<TDomain>().BuildEntity(db, e)).ToArray();
                await db.UpdateAsync(entities);
            }

            return ExecuteInSteps(domainModels, LimitCommit, ExecuteCommit);
        }



        /// <summary>
        /// Inserts or updates a domain entity.
        /// </summary>
        /// <typeparam name="TDomain">The domain entity type. Must implement <see cref="IDomainModel"/>.</typeparam>
        /// <param name="domainModel">The domain entity.</param>
        /// <param name="storeNamespace">Partition the datastore in namespaces.</param>
        public Task UpsertAsync<TDomain>(TDomain domainModel, string? storeNamespace = null)
            where TDomain : class, IDomainModel => this.UpsertAsync(new[] { domainModel }, storeNamespace);




        /// <summary>
        /// Inserts or updates a collection of domain entities.
        /// </summary>
        /// <typeparam name="TDomain">The domain entity type. Must implement <see cref="IDomainModel"/>.</typeparam>
        /// <param name="domainModels">The collection of domain entities.</param>
        /// <param name="storeNamespace">Partition the datastore in namespaces.</param>
        public Task UpsertAsync<TDomain>(IEnumerable<TDomain> domainModels, string? storeNamespace = null)
            where TDomain : class, IDomainModel
        {
            ComplyWithPolicyOrThrowException(storeNamespace);

            var db = CreateDatastore(storeNamespace);

            async Task ExecuteCommit(IEnumerable<TDomain> col)
            {
                // The array keeps keys[i] paired with the object that produced entities[i].
                var arrayCollection = col as TDomain[] ?? col.ToArray();
                var entities = arrayCollection.Select(e => this._builderFactory.Create<TDomain>().BuildEntity(db, e)).ToArray();
                var keys = await db.UpsertAsync(entities);

                for (var i = 0; i < keys.Count; i++)
                {
                    // Unlike insert, this passes populateKeyFinalId as false.
                    this._builderFactory.Create<TDomain>().
                        SetDomainKey(arrayCollection.ElementAt(i), keys[i], populateKeyFinalId: false);
                }
            }

            return ExecuteInSteps(domainModels, LimitCommit, ExecuteCommit);
        }



        /// <summary>
        /// Get domain model by primary key.
        /// </summary>
        /// <typeparam name="TDomain">The domain entity type. Must implement <see cref="IDomainModel"/>.</typeparam>
        /// <param name="id">The primary key.</param>
        /// <param name="storeNamespace">Partition the datastore in namespaces.</param>
        public async Task<TDomain> GetByIdAsync<TDomain>(IKey id, string? storeNamespace = null)
            where TDomain : class, IDomainModel
        {
            ComplyWithPolicyOrThrowException(storeNamespace);

            var db = CreateDatastore(storeNamespace);
            var k = this._builderFactory.Create<TDomain>().BuildKey(db, id);
            // Lookup yields null for a key with no stored entity, and that becomes a null result
            // here rather than an exception.
            var entity = await db.LookupAsync(k);

            return entity == null ? null : this._builderFactory.Create<TDomain>().BuildDomainObject(entity);
        }




        /// <summary>
        /// Get a collection of domain models by the primary keys.
        /// </summary>
        /// <typeparam name="TDomain">The domain entity type. Must implement <see cref="IDomainModel"/>.</typeparam>
        /// <param name="ids">A collection of primary keys.</param>
        /// <param name="storeNamespace">Partition the datastore in namespaces.</param>
        public Task<IEnumerable<TDomain>> GetByIdAsync<TDomain>(IEnumerable<IKey> ids, string? storeNamespace = null)
            where TDomain : class, IDomainModel
        {
            ComplyWithPolicyOrThrowException(storeNamespace);

            var db = CreateDatastore(storeNamespace);

            // Missing keys come back as null entries and are dropped. The result can therefore be
            // shorter than the ids passed in, so callers must not match results to ids by
            // position.
            async Task<IEnumerable<TDomain>> ExecuteLookUp(IEnumerable<IKey> col)
            {
                var keys = col.Select(key => this._builderFactory.Create<TDomain>().BuildKey(db, key));
                var entities = await db.LookupAsync(keys.ToArray());

                return
                    new List<TDomain>(
                        entities
                            .Where(x => x != null)
                            .Select(this._builderFactory.Create<TDomain>().BuildDomainObject));
            }

            // Lookups are split into batches of at most LimitLookup (1000) keys.
            return ExecuteInSteps(ids, LimitLookup, ExecuteLookUp);
        }




        /// <summary>
        /// Delete a domain model using only the primary key.
        /// </summary>
        /// <typeparam name="TDomain">The domain entity type. Must implement <see cref="IDomainModel"/>.</typeparam>
        /// <param name="id">The primary key.</param>
        /// <param name="storeNamespace">Partition the datastore in namespaces.</param>
        public Task DeleteByIdAsync<TDomain>(IKey id, string? storeNamespace = null)
            where TDomain : class, IDomainModel => this.DeleteByIdAsync<TDomain>(new[] { id }, storeNamespace);




        /// <summary>
        /// Delete a domains collection using only the primary keys.
        /// </summary>
        /// <typeparam name="TDomain">The domain entity type. Must implement <see cref="IDomainModel"/>.</typeparam>
        /// <param name="ids">A collection of primary keys.</param>
        /// <param name="storeNamespace">Partition the datastore in namespaces.</param>
        public async Task DeleteByIdAsync<TDomain>(IEnumerable<IKey> ids, string? storeNamespace = null)
            where TDomain : class, IDomainModel
        {
            ComplyWithPolicyOrThrowException(storeNamespace);

            var db = CreateDatastore(storeNamespace);

            // Deletes go in batches of at most LimitCommit (500) keys.
            async Task ExecuteDelete(IEnumerable<IKey> col)
            {
                var keys = col.Select(key => this._builderFactory.Create<TDomain>().BuildKey(db, key));
                await db.DeleteAsync(keys);
            }

            await ExecuteInSteps(ids, LimitCommit, ExecuteDelete);
        }



        /// <summary>
        /// This is the single place where a paged entity query is built and the policy is checked.
        /// The public filter and example overloads reach it through QueryAsync.
        /// </summary>
        protected Task<DatastoreQueryResults> QueryAsyncInternal<TDomain>(
            Filter? filter = null, IEnumerable<PropertyOrder>? order = null, int? limit = null,
            IQueryResultCursor? continueWith = null, string? storeNamespace = null)
            where TDomain : class, IDomainModel
        {
            ComplyWithPolicyOrThrowException(storeNamespace);

            var db = CreateDatastore(storeNamespace);

            var query = new Query(this._builderFactory.Create<TDomain>().Kind)
                { Limit = limit, Filter = filter };

            if (order != null)
                query.Order.AddRange(order);

            // A cursor is only applied when the caller passes a non-empty one. Otherwise the query
            // starts from the first result. The cursor text is the Base64 form produced by
            // EndCursor.ToBase64 further down.
            if (string.IsNullOrEmpty(continueWith?.StartCursor) == false)
                query.StartCursor = ByteString.FromBase64(continueWith.StartCursor);

            return db.RunQueryAsync(query);
        }

        /// <summary>
        /// A next cursor is handed out only when the server reports more results and this page was
        /// not empty. An empty page therefore ends the paging loops below, even if the server did
        /// not report NoMoreResults.
        /// </summary>
        private bool QueryHasMoreResults(DatastoreQueryResults results) => 
            results.MoreResults != QueryResultBatch.Types.MoreResultsType.NoMoreResults &&
                (results.Entities?.Any() ?? false);

        /// <summary>
        /// Query datastore and get a paged collection of domain models. Supply a filter, ordering and a page limit.
        /// </summary>
        /// <typeparam name="TDomain">The domain entity type. Must implement <see cref="IDomainModel"/>.</typeparam>
        /// <param name="filter">The query filter. Must be a valid Datastore Filter.</param>
        /// <param name="order">Sort order of the results. Must be compatible with the filter to gain performance.</param>
        /// <param name="limit">Max number of results returned in the query.</param>
        /// <param name="continueWith">The current cursor to retrieve the next page.</param>
        /// <param name="storeNamespace">Partition the datastore in namespaces.</param>
        public async Task<QueryResult<TDomain>> QueryAsync<TDomain>(
            Filter? filter = null,
            IEnumerable<PropertyOrder>? order = null,
            int? limit = null,
            IQueryResultCursor? continueWith = null, string? storeNamespace = null)
            where TDomain : class, IDomainModel
        {
            var queryResults = await this.QueryAsyncInternal<TDomain>(filter, order, limit, continueWith, storeNamespace);

            // Data is a deferred Select. Domain objects are built when the caller enumerates it,
            // not when this method returns.
            return new QueryResult<TDomain> {
                Data = queryResults.Entities.Select(this._builderFactory.Create<TDomain>().BuildDomainObject),
                StartCursor = QueryHasMoreResults(queryResults)
                    ? queryResults.EndCursor?.ToBase64()
                    : null
            };
        }




        /// <summary>
        /// Query datastore by its domain entity. Supply an instance with the properties populated and the framework will generate a filter for each popluated property. Use the other parameters to fully address paging, ordering and limiting.
        /// </summary>
        /// <typeparam name="TDomain">The domain entity type. Must implement <see cref="IDomainModel"/>.</typeparam>
        /// <param name="filterBy">The query filter. An instance of the domain entity. Use this query type to implement Select By Example patterns.</param>
        /// <param name="order">Sort order of the results. Must be compatible with the filter to gain performance.</param>
        /// <param name="limit">Max number of results returned in the query.</param>
        /// <param name="continueWith">The current cursor to retrieve the next page.</param>
        /// <param name="storeNamespace">Partition the datastore in namespaces.</param>
        public Task<QueryResult<TDomain>> QueryAsync<TDomain>(
            TDomain? filterBy,
            IEnumerable<PropertyOrder>? order = null,
            int? limit = null,
            IQueryResultCursor? continueWith = null, string? storeNamespace = null)
                where TDomain : class, IDomainModel
        {
            // This datastore is used only to build the filter. The query itself runs on a
            // datastore created again, with the same namespace, inside QueryAsyncInternal.
            var db = CreateDatastore(storeNamespace);

            Filter? filter = null;
            // A null example means no filter, so every entity of the kind matches.
            if (filterBy != null)
                filter = this._builderFactory.Create<TDomain>().BuildFilterByDomainObject(db, filterBy);

            return QueryAsync<TDomain>(filter, order, limit, continueWith, storeNamespace);

        }




        /// <summary>
        /// Query datastore by its domain entity. Supply an instance with the properties populated and the framework will generate a filter for each popluated property. Use the other parameters to fully address paging, ordering and limiting.
        /// </summary>
        /// <typeparam name="TDomain">The domain entity type. Must implement <see cref="IDomainModel"/>.</typeparam>
        /// <param name="filterBy">The query filter. An instance of the domain entity. Use this query type to implement Select By Example patterns.</param>
        /// <param name="limit">Max number of results returned in the query.</param>
        /// <param name="continueWith">The current cursor to retrieve the next page.</param>
        /// <param name="storeNamespace">Partition the datastore in namespaces.</param>
        public Task<QueryResult<TDomain>> QueryAsync<TDomain>(TDomain? filterBy, int? limit = null,
            IQueryResultCursor? continueWith = null, string? storeNamespace = null)
            where TDomain : class, IDomainModel
        {
            var db = CreateDatastore(storeNamespace);

            Filter? filter = null;
            if (filterBy != null) filter = this._builderFactory.Create<TDomain>().BuildFilterByDomainObject(db, filterBy);

            return QueryAsync<TDomain>(filter, null, limit, continueWith, storeNamespace);
        }




        /// <summary>
        /// Query datastore and get a consolidated collection of model domain. To know more about "OR" groups in filters, check datastore documentation <see href="https://cloud.google.com/datastore/docs/concepts/queries#logical_operators"/>
        /// </summary>
        /// <typeparam name="TDomain">The domain entity type. Must implement <see cref="IDomainModel"/>.</typeparam>
        /// <param name="filterOrGroups">Multiple filter considerint the exlusion of duplicated occurences. Must be a valid filter.</param>
        /// <param name="limit">Max number of results returned in the query.</param>
        /// <param name="storeNamespace">Partition the datastore in namespaces.</param>
        public async Task<IEnumerable<TDomain>> QueryAsync<TDomain>(IEnumerable<Filter> filterOrGroups,
            int? limit = null, string? storeNamespace = null)
            where TDomain : class, IDomainModel
        {
            // Each non-null filter runs as its own query. Together they act as an OR whose
            // combined results contain each key once.
            var filterOrGroupsArray = filterOrGroups as Filter[] ?? filterOrGroups.ToArray();
            filterOrGroupsArray.ThrowIfNull(nameof(filterOrGroups));

            CreateDatastore(storeNamespace);

            // All sub-queries start at the same time, and none of them carries a cursor, so only
            // the first page of each is read. Null filters are skipped. With no filters at all,
            // nothing is queried and the result is empty.
            var queries = await Task.WhenAll(filterOrGroupsArray
                .Where(x => x != null)
                .Select(filter => QueryAsyncInternal<TDomain>(filter, null, limit, null, storeNamespace)));

            // Results are keyed by the string form of the entity key. The first entity seen for a
            // key is kept, and filters are visited in the order they were given.
            var distinctResults = new Dictionary<string, Entity>();

            // The cap is limit when one is given, and LimitLookup (1000) otherwise. With a limit
            // of 10 and three filters that each return 10 hits, at most 10 distinct entities are
            // kept.
            distinctResults.EnsureCapacity(limit ?? LimitLookup);
            foreach (var query in queries)
            {
                foreach (var e in query.Entities)
                {
                    if (distinctResults.ContainsKey(e.Key.ToString()) == false)
                        distinctResults.Add(e.Key.ToString(), e);

                    // The cap is checked after every add, so the inner loop stops the moment it is
                    // reached.
                    if (distinctResults.Count == (limit ?? LimitLookup))
                        break;
                }

                // This leaves the outer loop as well, so later filters' results are ignored once
                // the cap is met.
                if (distinctResults.Count == (limit ?? LimitLookup))
                    break;
            }

            return distinctResults.Values.Select(this._builderFactory.Create<TDomain>().BuildDomainObject);
        }




        /// <summary>
        /// Query datastore and get a consolidated collection of model domain. To know more about "OR" groups in filters, check datastore documentation <see href="https://cloud.google.com/datastore/docs/concepts/queries#logical_operators"/>
        /// </summary>
        /// <typeparam name="TDomain">The domain entity type. Must implement <see cref="IDomainModel"/>.</typeparam>
        /// <param name="filterBy">The query filter. An instance of the domain entity. Use this query type to implement Select By Example patterns.</param>
        /// <param name="storeNamespace">Partition the datastore in namespaces.</param>
        public async Task<IEnumerable<TDomain>> QueryAsync<TDomain>(TDomain? filterBy, string? storeNamespace = null)
            where TDomain : class, IDomainModel
        {
            // Reads every page until no cursor comes back. Each page uses the server's own page
            // size because the limit is null.
            var result = new List<TDomain>();

            QueryResult<TDomain> queryResult = null;
            do
            {
                // The previous page result is passed back as the continuation cursor. It is null
                // on the first pass, so the query starts from the beginning.
                queryResult = await this.QueryAsync(filterBy, null, queryResult, storeNamespace);
                // AddRange enumerates the deferred Data of each page as soon as that page arrives.
                if (queryResult.Data != null)
                    result.AddRange(queryResult.Data);
            } while (queryResult.StartCursor != null);

            return result;
        }




        /// <summary>
        /// Query datastore and get a consolidated collection of model domain. To know more about "OR" groups in filters, check datastore documentation <see href="https://cloud.google.com/datastore/docs/concepts/queries#logical_operators"/>
        /// </summary>
        /// <typeparam name="TDomain">The domain entity type. Must implement <see cref="IDomainModel"/>.</typeparam>
        /// <param name="filterOrGroups">Multiple filter considerint the exlusion of duplicated occurences. Must be a valid filter.</param>
        /// <param name="limit">Max number of results returned in the query.</param>
        /// <param name="storeNamespace">Partition the datastore in namespaces.</param>
        public Task<IEnumerable<TDomain>> QueryAsync<TDomain>(IEnumerable<TDomain> filterOrGroups, int? limit = null,
            string? storeNamespace = null)
            where TDomain : class, IDomainModel
        {
            var filterOrGroupsArray = filterOrGroups as TDomain[] ?? filterOrGroups.ToArray();
            filterOrGroupsArray.ThrowIfNull(nameof(filterOrGroups));

            var db = CreateDatastore(storeNamespace);

            // Each non-null example becomes one filter. The filters are then OR-ed and
            // de-duplicated by the filter-list overload.
            var filters = filterOrGroupsArray
                .Where(x => x != null)
                .Select(filterBy => this._builderFactory.Create<TDomain>().BuildFilterByDomainObject(db, filterBy)).ToArray();

            return this.QueryAsync<TDomain>(filters, limit, storeNamespace);
        }




        /// <summary>
        /// Query datastore and get all records.
        /// </summary>
        /// <typeparam name="TDomain">The domain entity type. Must implement <see cref="IDomainModel"/>.</typeparam>
        /// <param name="storeNamespace">Partition the datastore in namespaces.</param>
        public Task<IEnumerable<TDomain>> QueryAsync<TDomain>(string? storeNamespace = null)
            where TDomain : class, IDomainModel => this.QueryAsync<TDomain>(default(TDomain), storeNamespace);




        /// <summary>
        /// Query datastore and get a paged data by filtering by relationship and optionaly with the filteno.Filter is the query (filter) excluding the filter for its ancestor.
        /// </summary>
        /// <typeparam name="TDomain">The domain entity type. Must implement <see cref="IDomainModel"/>.</typeparam>
        /// <param name="ancestorKey">The filter to apply the relationship</param>
        /// <param name="limit">Max number of results returned in the query.</param>
        /// <param name="continueWith">The current cursor to retrieve the next page.</param>
        /// <param name="storeNamespace">Partition the datastore in namespaces.</param>
        public Task<QueryResult<TDomain>> QueryByAncestorAsync<TDomain>(IKey ancestorKey,
            int? limit = null,
            IQueryResultCursor? continueWith = null, string? storeNamespace = null)
            where TDomain : class, IDomainModel
        {
            // The ancestor key is built in this namespace. Only entities under that parent are
            // returned.
            var db = CreateDatastore(storeNamespace);
            return this.QueryAsync<TDomain>(
                Filter.HasAncestor(this._builderFactory.Create<TDomain>().BuildKey(db, ancestorKey)),
                limit: limit, continueWith: continueWith, storeNamespace: storeNamespace);
        }




        /// <summary>
        /// Query datastore and get a paged data by filtering by relationship and optionaly with the filteno.Filter is the query (filter) excluding the filter for its ancestor.
        /// </summary>
        /// <typeparam name="TDomain">The domain entity type. Must implement <see cref="IDomainModel"/>.</typeparam>
        /// <param name="ancestorKey">The filter to apply the relationship</param>
        /// <param name="filterBy">The query filter. An instance of the domain entity. Use this query type to implement Select By Example patterns.</param>
        /// <param name="limit">Max number of results returned in the query.</param>
        /// <param name="continueWith">The current cursor to retrieve the next page.</param>
        /// <param name="storeNamespace">Partition the datastore in namespaces.</param>
        public Task<QueryResult<TDomain>> QueryByAncestorAsync<TDomain>(IKey ancestorKey,
            TDomain? filterBy, int? limit = null,
            IQueryResultCursor? continueWith = null, string? storeNamespace = null)
                where TDomain : class, IDomainModel
        {
            var db = CreateDatastore(storeNamespace);
            var filter = Filter.HasAncestor(this._builderFactory.Create<TDomain>().BuildKey(db, ancestorKey));

            // When an example is given, its property filters are AND-ed with the ancestor
            // condition. Both must hold.
            if (filterBy != null)
                filter = Filter.And(filter, this._builderFactory.Create<TDomain>().BuildFilterByDomainObject(db, filterBy));

            return this.QueryAsync<TDomain>(filter, limit: limit, continueWith: continueWith,
                storeNamespace: storeNamespace);
        }




        /// <summary>
        /// Query datastore and get a paged data (of keys only) by filtering by relationship and optionaly with the filteno.Filter is the query (filter) excluding the filter for its ancestor.
        /// </summary>
        /// <typeparam name="TDomain">The domain entity type. Must implement <see cref="IDomainModel"/>.</typeparam>
        /// <param name="ancestorKey">The filter to apply the relationship</param>
        /// <param name="filterBy">The query filter. An instance of the domain entity. Use this query type to implement Select By Example patterns.</param>
        /// <param name="limit">Max number of results returned in the query.</param>
        /// <param name="continueWith">The current cursor to retrieve the next page.</param>
        /// <param name="storeNamespace">Partition the datastore in namespaces.</param>
        public Task<QueryResult<IKey>> QueryByAncestorKeysOnlyAsync<TDomain>(IKey ancestorKey,
            TDomain? filterBy, int? limit = null,
            IQueryResultCursor continueWith = null, string? storeNamespace = null)
                where TDomain : class, IDomainModel
        {
            var db = CreateDatastore(storeNamespace);
            var filter = Filter.HasAncestor(this._builderFactory.Create<TDomain>().BuildKey(db, ancestorKey));

            if (filterBy != null)
                filter = Filter.And(filter, this._builderFactory.Create<TDomain>().BuildFilterByDomainObject(db, filterBy));

            // The datastore built here is passed on, so the keys query reuses it instead of
            // creating a new one.
            return this.QueryKeysOnlyAsync<TDomain>(db, filter, limit, continueWith: continueWith, storeNamespace: storeNamespace);
        }




        /// <summary>
        /// Query datastore and get a paged collection of primary keys. Supply a filter and a page limit.
        /// </summary>
        /// <typeparam name="TDomain">The domain entity type. Must implement <see cref="IDomainModel"/>.</typeparam>
        /// <param name="db">The Datastore class defined in the GCloud.Datastore.V1 API (not the same of the framework Datastore class).</param>
        /// <param name="filter">The query filter. Must be a valid Datastore Filter.</param>
        /// <param name="limit">Max number of results returned in the query.</param>
        /// <param name="continueWith">The current cursor to retrieve the next page.</param>
        /// <param name="storeNamespace">Partition the datastore in namespaces.</param>
        protected async Task<QueryResult<IKey>> QueryKeysOnlyAsync<TDomain>(DatastoreDb? db = null, Filter? filter = null,
            int? limit = null, IQueryResultCursor? continueWith = null, string? storeNamespace = null)
            where TDomain : class, IDomainModel
        {
            // The policy is checked here even when the caller supplies db. A db built in another
            // namespace is not checked against storeNamespace.
            ComplyWithPolicyOrThrowException(storeNamespace);

            if (db == null)
                db = CreateDatastore(storeNamespace);

            var query = new Query(this._builderFactory.Create<TDomain>().Kind) { Limit = limit, Filter = filter };
            // Projecting only __key__ makes this a keys-only query. Entities come back with keys
            // but no properties.
            query.Projection.Add("__key__");

            if (string.IsNullOrEmpty(continueWith?.StartCursor) == false)
                query.StartCursor = ByteString.FromBase64(continueWith.StartCursor);

            var results = await db.RunQueryAsync(query);
            var builder = this._builderFactory.Create<TDomain>();

            return new QueryResult<IKey> {
                Data = results.Entities.Select(x => builder.BuildDomainKey(x.Key, null)),
                StartCursor = QueryHasMoreResults(results)
                    ? results.EndCursor?.ToBase64()
                    : null
            };
        }



        /// <summary>
        /// A null example queries keys for every entity of the kind.
        /// </summary>
        public Task<QueryResult<IKey>> QueryKeysOnlyAsync<TDomain>(TDomain? filterBy, int? limit = null, 
            IQueryResultCursor? continueWith = null, string? storeNamespace = null)
            where TDomain : class, IDomainModel
        {
            var db = CreateDatastore(storeNamespace);

            Filter? filter = null;
            if (filterBy != null)
                filter = this._builderFactory.Create<TDomain>().BuildFilterByDomainObject(db, filterBy);

            return QueryKeysOnlyAsync<TDomain>(db, filter, limit, continueWith, storeNamespace);
        }




        /// <summary>
        /// Query datastore by its domain entity. Supply an instance with the properties populated and the framework will generate a filter for each popluated property.
        /// </summary>
        /// <typeparam name="TDomain">The domain entity type. Must implement <see cref="IDomainModel"/>.</typeparam>
        /// <param name="filterBy">The query filter. An instance of the domain entity. Use this query type to implement Select By Example patterns.</param>
        /// <param name="storeNamespace">Partition the datastore in namespaces.</param>
        public async Task<IEnumerable<IKey>> QueryKeysOnlyAsync<TDomain>(TDomain? filterBy, string? storeNamespace = null)
            where TDomain : class, IDomainModel
        {
            var result = new List<IKey>();

            QueryResult<IKey> queryResult = null;
            do
            {
                // Like the entity loop above, the previous page is fed back as the cursor until no
                // cursor remains.
                queryResult = await this.QueryKeysOnlyAsync(filterBy, null, queryResult, storeNamespace);
                if (queryResult.Data != null)
                    result.AddRange(queryResult.Data);
            } while (queryResult.StartCursor != null);

            return result;
        }




        /// <summary>
        /// Query datastore and get a paged collection of all records, returning only the primary keys.
        /// </summary>
        /// <typeparam name="TDomain">The domain entity type. Must implement <see cref="IDomainModel"/>.</typeparam>
        /// <param name="storeNamespace">Partition the datastore in namespaces.</param>
        public Task<IEnumerable<IKey>> QueryKeysOnlyAsync<TDomain>(string? storeNamespace = null)
            where TDomain : class, IDomainModel => this.QueryKeysOnlyAsync<TDomain>(default, storeNamespace);




        /// <summary>
        /// Create a filter builder.
        /// </summary>
        /// <typeparam name="TDomain">The domain entity type. Must implement <see cref="IDomainModel"/>.</typeparam>
        /// <param name="storeNamespace">Partition the datastore in namespaces.</param>
        public IDatastoreObjectFilterBuilder<TDomain> CreateFilterBuilder<TDomain>(string? storeNamespace = null)
            where TDomain : class, IDomainModel
        {
            // The filter builder is bound to the namespace it was created with, and the policy is
            // checked at creation time.
            ComplyWithPolicyOrThrowException(storeNamespace);

            var db = CreateDatastore(storeNamespace);
            return new DatastoreObjectFilterBuilder<TDomain>(db, this._builderFactory.Create<TDomain>());
        }
    }
}
