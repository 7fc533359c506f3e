/*
 * Declares asynchronous persistence operations for domain models keyed by TKey, most in single and
 * batch forms, each taking an optional tenant id that defaults to null.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Galtelix.Orm.Datastore.Repository
{
  public interface IDatastoreRepository<TDomain, TKey>  where TDomain : IDomainModel
  {
    Task InsertAsync(TDomain domainModel, string tenantId = null);
    Task InsertAsync(IEnumerable<TDomain> domainModels, string tenantId = null);
    
    Task UpdateAsync(TDomain domainModel, string tenantId = null);
    Task UpdateAsync(IEnumerable<TDomain> domainModels, string tenantId = null);
    
    Task UpsertAsync(TDomain domainModel, string tenantId = null);
    Task UpsertAsync(IEnumerable<TDomain> domainModels, string tenantId = null);
    
    Task<TDomain> GetByIdAsync(TKey id, string tenantId = null);
    Task<IEnumerable<TDomain>> GetByIdAsync(IEnumerable<TKey> ids, string tenantId = null);
    
    Task DeleteByIdAsync(TKey id, string tenantId = null);
    Task DeleteByIdAsync(IEnumerable<TKey> ids, string tenantId = null);
    /// <summary>
    /// The query filter is itself a TDomain; limit and the continuation cursor are optional and
    /// default to null, and the result type carries the matches.
    /// </summary>
    Task<QueryResult<TDomain>> QueryAsync(TDomain filterBy, int? limit = null,
      IQueryResultCursor continueWith = null, string tenantId = null);
  }
}
