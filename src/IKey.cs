/*
 * Describes an entity key by its value, kind, ancestor chain and root status.
 */
using System.Collections.Generic;

namespace Galtelix.Orm.Datastore
{
    public interface IKey
    {
		object Key { get; }
		object KeySafe { get; }
        string Kind { get; }
        ICollection<IKey> AncestorPath { get; }
        bool IsRootKey { get; }
    }
}
