/*
 * Marks a class with a Datastore kind name, held in a settable property.
 */
using System;

namespace Galtelix.Orm.Datastore;

[AttributeUsage(AttributeTargets.Class)]
public class KindAttribute : Attribute {
    public KindAttribute(string kind) {
        Kind = kind;
    }

    public string Kind { get; set; }
}
