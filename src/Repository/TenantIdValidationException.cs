/*
 * Exception for tenant id validation failures, constructible with or without a message.
 */
using System;

namespace Galtelix.Orm.Datastore.Repository
{
  public class TenantIdValidationException : Exception
  {
    public TenantIdValidationException() { }
    public TenantIdValidationException(string message) : base(message) { }
  }
}
