/*
 * Pairs one page of domain results with its start cursor.
 */
using System.Collections.Generic;

namespace Galtelix.Orm.Datastore;

public class QueryResult<TDomain> : IQueryResultCursor {

	public string StartCursor { get; set; }
	public IEnumerable<TDomain>? Data { get; set; }
}
