/*
 * Domain models and a repository helper for the mapping tests. The kinds are keyed by a LongKey, a
 * StringKey, or a plain long or string property. There are embedded classes nested two deep, a
 * base and derived class for inheritance, and one model without a key for the error case.
 */
using System;
using System.Collections.Generic;
using Galtelix.Orm.Datastore;
using Galtelix.Orm.Datastore.Connection;
using Galtelix.Orm.Datastore.Repository;

namespace Galtelix.Orm.Datastore.Tests;

[Kind("Customer")]
public class Customer : IDomainModel {
	[KindKey]
	public LongKey Id { get; set; }
	public string Name { get; set; }
	public int Age { get; set; }
	public bool Active { get; set; }
	public Address Address { get; set; }
}

public class Address : IDomainModel {
	public string City { get; set; }
	public string Street { get; set; }
	public Country Country { get; set; }
}

public class Country : IDomainModel {
	public string Name { get; set; }
}

[Kind("Order")]
public class Order : IDomainModel {
	[KindKey]
	public LongKey Id { get; set; }
	public string Item { get; set; }
}

public class Tag : IDomainModel {
	[KindKey(false)]
	public StringKey Id { get; set; }
	public string Label { get; set; }
}

/// <summary>
/// It has no KindKey property, so making a builder for it throws ArgumentException.
/// </summary>
public class NoKey : IDomainModel {
	public string Name { get; set; }
}

public enum Tier {
	Basic,
	Gold
}

public class Shape {
	public string Color { get; set; }
}

/// <summary>
/// Circle derives from a class other than object, so its metadata carries an InheritedClassType
/// name, which lets a Shape property read back as a Circle.
/// </summary>
public class Circle : Shape {
	public double Radius { get; set; }
}

/// <summary>
/// It has no Kind attribute, so its kind is the class name, as the tests assert.
/// </summary>
public class Everything : IDomainModel {
	[KindKey]
	public LongKey Id { get; set; }
	public string Text { get; set; }
	public int Number { get; set; }
	public long Big { get; set; }
	public double Ratio { get; set; }
	public float Weight { get; set; }
	public bool Flag { get; set; }
	public DateTime When { get; set; }
	public Tier Tier { get; set; }
	public Guid Guid { get; set; }
	public int? MaybeNumber { get; set; }
	public Guid? MaybeGuid { get; set; }
	public string Nothing { get; set; }
	public List<int> Numbers { get; set; }
	public Address Address { get; set; }
	public Shape Shape { get; set; }
	public LongKey Owner { get; set; }
	public StringKey Label { get; set; }
	/// <summary>
	/// Its value is stored with ExcludeFromIndexes set, as the tests check.
	/// </summary>
	[ExcludeIndex]
	public string Notes { get; set; }
}

[Kind("Product")]
public class Product : IDomainModel {
	/// <summary>
	/// The key is a plain long rather than a LongKey, and a 0 leaves the built key incomplete.
	/// </summary>
	[KindKey]
	public long Id { get; set; }
	public string Name { get; set; }
	public int Stock { get; set; }
	public Address Address { get; set; }
}

[Kind("Part")]
public class Part : IDomainModel {
	[KindKey(false)]
	public long Number { get; set; }
}

[Kind("Sku")]
public class Sku : IDomainModel {
	[KindKey(false)]
	public string Code { get; set; }
	public string Name { get; set; }
	public DateTime Made { get; set; }
}

public class CustomerRepository : DatastoreRepository<Customer, LongKey> {
	public CustomerRepository(IDatastoreConnection connection) : base(connection) {
	}
}

public static class Store {
	/// <summary>
	/// A repository on its own project of the emulator's store, so tests do not see each other.
	/// </summary>
	public static DatastoreRepository NewRepository(DatastoreRepositoryPolicy policy = DatastoreRepositoryPolicy.None) =>
		new(DatastoreConnectionFactory.CreateForEmulator(Guid.NewGuid().ToString("N")), policy);
}
