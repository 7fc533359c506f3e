/*
 * Exception type for store namespace validation failures, offering default and message-only
 * constructors.
 */
using System;

namespace Galtelix.Orm.Datastore.Repository
{
    public class StoreNamespaceValidationException: Exception
    {
        public StoreNamespaceValidationException()
        {
        }

        public StoreNamespaceValidationException(string message) : base(message)
        {
        }

    }
}
