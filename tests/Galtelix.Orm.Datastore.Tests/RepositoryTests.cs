/*
 * Integration tests that drive DatastoreRepository against Google Cloud Datastore, covering
 * connections, insert, update, upsert and delete, lookups by key, paged and example-based queries,
 * OR groups, ancestor and keys-only queries, and namespace rules. Most tests take a repository
 * from Store.NewRepository, write Customer, Order or Tag models, then read them back through
 * another call and compare names, ages or keys. Writes that leave Id unset expect a generated key
 * to be written back onto the object, and later lookups and ancestor keys use that key. Where the
 * result order is not part of the contract, results go through Names before comparison, while
 * lookups by many keys and sorted paged queries compare the raw sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Galtelix.Orm.Datastore.Connection;
using Galtelix.Orm.Datastore.Repository;
using Google.Cloud.Datastore.V1;
using Grpc.Core;
using Xunit;

namespace Galtelix.Orm.Datastore.Tests;

public class RepositoryTests {
	/// <summary>
	/// The default namespace, named: without it the overloads that read everything are ambiguous.
	/// </summary>
	private const string DefaultNamespace = "";

	/// <summary>
	/// Marks every seeded customer Active = true, so queries that filter or match on Active find
	/// all of them; the caller picks only names and ages.
	/// </summary>
	private static async Task<DatastoreRepository> WithCustomers(params (string name, int age)[] customers) {
		var repository = Store.NewRepository();
		await repository.InsertAsync(customers.Select(c => new Customer { Name = c.name, Age = c.age, Active = true }));
		return repository;
	}

	/// <summary>
	/// Sorts the names so that an assertion does not depend on the order in which a query returns
	/// entities.
	/// </summary>
	private static string[] Names(IEnumerable<Customer> customers) => customers.Select(c => c.Name).OrderBy(n => n).ToArray();

	[Fact]
	public async Task InsertWritesTheGeneratedKeyBackAndGetByIdReadsTheValues() {
		var repository = new DatastoreRepository(DatastoreConnectionFactory.CreateForEmulator("p"));
		var customer = new Customer { Name = "Ann", Age = 30, Active = true, Address = new Address { City = "Oslo" } };

		await repository.InsertAsync(customer);

		// A non-zero Id after the insert shows that the key allocated on the server was written
		// back onto the object.
		Assert.NotEqual(0L, (long) customer.Id);
		var read = await repository.GetByIdAsync<Customer>(customer.Id);
		Assert.Equal(customer.Id, read.Id);
		// The nested Address is compared too, so an embedded model must survive the round trip.
		Assert.Equal(("Ann", 30, true, "Oslo"), (read.Name, read.Age, read.Active, read.Address.City));
	}

	[Fact]
	public async Task EmulatorConnectionsToOneHostAndPortSeeTheSameData() {
		var project = Guid.NewGuid().ToString("N");
		var writer = new DatastoreRepository(DatastoreConnectionFactory.CreateForEmulator(project, "localhost", 8081));
		var reader = new DatastoreRepository(DatastoreConnectionHelper.CreateWithLocalhostClient(project));
		// Points at another port, and the lookup there is expected to give null rather than throw.
		var elsewhere = new DatastoreRepository(DatastoreConnectionFactory.CreateForEmulator(project, "localhost", 8082));
		var customer = new Customer { Name = "Ann" };

		await writer.InsertAsync(customer);

		Assert.Equal("Ann", (await reader.GetByIdAsync<Customer>(customer.Id)).Name);
		Assert.Null(await elsewhere.GetByIdAsync<Customer>(customer.Id));
	}

	[Fact]
	public async Task CredentialConnectionWorksForAServiceAccountAndThrowsForMalformedJson() {
		// A fresh key pair gives the service-account JSON a well-formed PKCS#8 private key, so the
		// test stores no key material.
		using var rsa = RSA.Create(2048);
		var json = JsonSerializer.Serialize(new Dictionary<string, string> {
			["type"] = "service_account",
			["project_id"] = "p",
			["private_key_id"] = "1",
			["private_key"] = rsa.ExportPkcs8PrivateKeyPem(),
			["client_email"] = "tester@p.example",
			["client_id"] = "1"
		});
		// Uses a fresh project id so that this write cannot meet data from other tests.
		var repository = new DatastoreRepository(DatastoreConnectionFactory.Create(json, Guid.NewGuid().ToString("N")));
		var customer = new Customer { Name = "Ann" };

		await repository.InsertAsync(customer);

		Assert.Equal("Ann", (await repository.GetByIdAsync<Customer>(customer.Id)).Name);
		// Malformed credential JSON is expected to surface as InvalidOperationException, thrown
		// synchronously by Create.
		Assert.Throws<InvalidOperationException>(() => DatastoreConnectionFactory.Create("{ not json", "p"));
	}

	[Fact]
	public async Task InsertManyKeysEachObjectInOrderAcrossCommitBatches() {
		var repository = Store.NewRepository();
		// 1201 is more than twice Datastore's 500-mutation commit limit, so writes split at that
		// limit take three commits (500, 500 and 201), and keys must still land on the right
		// objects.
		var customers = Enumerable.Range(0, 1201).Select(i => new Customer { Name = $"c{i}", Age = i }).ToArray();

		await repository.InsertAsync(customers);

		// Distinct ids for all 1201 objects show that every object got its own key, with none
		// skipped or reused across batches.
		Assert.Equal(1201, customers.Select(c => (long) c.Id).Distinct().Count());
		var read = (await repository.GetByIdAsync<Customer>(customers.Select(c => (IKey) c.Id))).ToArray();
		// GetById with many keys is expected to return entities in the order of the keys it was
		// given.
		Assert.Equal(customers.Select(c => c.Name), read.Select(c => c.Name));
		Assert.Equal(1201, (await repository.QueryAsync<Customer>(DefaultNamespace)).Count());
	}

	[Fact]
	public async Task InsertOfAnExistingKeyFails() {
		var repository = Store.NewRepository();
		await repository.InsertAsync(new Customer { Id = 77L, Name = "Ann" });

		// A second insert with the same key 77 must fail with AlreadyExists instead of
		// overwriting.
		var error = await Assert.ThrowsAsync<RpcException>(() => repository.InsertAsync(new Customer { Id = 77L, Name = "Bob" }));

		Assert.Equal(StatusCode.AlreadyExists, error.StatusCode);
		// The failed insert must leave the first stored value in place.
		Assert.Equal("Ann", (await repository.GetByIdAsync<Customer>(LongKey.Get(77))).Name);
	}

	[Fact]
	public async Task UpdateChangesStoredValuesAndFailsForAMissingEntity() {
		var repository = Store.NewRepository();
		var ann = new Customer { Name = "Ann", Age = 30 };
		var bob = new Customer { Name = "Bob", Age = 40 };
		await repository.InsertAsync(new[] { ann, bob });

		ann.Age = 31;
		await repository.UpdateAsync(ann);
		bob.Age = 41;
		ann.Age = 32;
		// Ann is updated twice (31, then 32) and the batch value must win, which checks that the
		// batch overload writes every object in it.
		await repository.UpdateAsync(new[] { ann, bob });

		Assert.Equal(new[] { 32, 41 }, (await repository.GetByIdAsync<Customer>(new IKey[] { ann.Id, bob.Id })).Select(c => c.Age));
		// An update is not an upsert: a key that was never stored gives NotFound.
		var error = await Assert.ThrowsAsync<RpcException>(() => repository.UpdateAsync(new Customer { Id = 5L, Name = "Nobody" }));
		Assert.Equal(StatusCode.NotFound, error.StatusCode);
	}

	[Fact]
	public async Task UpsertWritesStoredAndNewObjectsAndKeepsGivenKeys() {
		var repository = Store.NewRepository();
		var ann = new Customer { Name = "Ann" };
		// Upsert of an object without a key behaves like an insert and writes the generated key
		// back.
		await repository.UpsertAsync(ann);
		Assert.NotEqual(0L, (long) ann.Id);

		ann.Name = "Anna";
		var given = new Customer { Id = 900L, Name = "Given" };
		var fresh = new Customer { Name = "Fresh" };
		// One batch mixes an already stored object, an explicit key and no key.
		await repository.UpsertAsync(new[] { ann, given, fresh });

		Assert.Equal(900L, (long) given.Id);
		Assert.NotNull(fresh.Id);
		// Exactly three names, with "Ann" gone, show that the stored object was overwritten and
		// not duplicated.
		Assert.Equal(new[] { "Anna", "Fresh", "Given" }, Names(await repository.QueryAsync<Customer>(DefaultNamespace)));
		Assert.Equal("Given", (await repository.GetByIdAsync<Customer>(LongKey.Get(900))).Name);
	}

	[Fact]
	public async Task GetByIdGivesNullForAMissingKeyAndDropsMissingKeysFromMany() {
		var repository = Store.NewRepository();
		var ann = new Customer { Name = "Ann" };
		await repository.InsertAsync(ann);

		// A single lookup of a key that was never stored gives null.
		Assert.Null(await repository.GetByIdAsync<Customer>(LongKey.Get(123456789)));
		// With many keys, missing ones are dropped rather than returned as null entries.
		var found = await repository.GetByIdAsync<Customer>(new IKey[] { LongKey.Get(123456789), ann.Id });
		Assert.Equal(new[] { "Ann" }, Names(found));
	}

	[Fact]
	public async Task DeleteByIdRemovesOneAndMany() {
		var repository = Store.NewRepository();
		var customers = new[] { new Customer { Name = "A" }, new Customer { Name = "B" }, new Customer { Name = "C" } };
		await repository.InsertAsync(customers);

		await repository.DeleteByIdAsync<Customer>(customers[0].Id);
		// The many-key overload is given one key here, so only C remains afterwards.
		await repository.DeleteByIdAsync<Customer>(new IKey[] { customers[1].Id });

		Assert.Equal(new[] { "C" }, Names(await repository.QueryAsync<Customer>(DefaultNamespace)));
	}

	[Fact]
	public async Task PagedQueriesByFilterAndByExampleFollowTheCursorInOrder() {
		var repository = await WithCustomers(("A", 5), ("B", 3), ("C", 9), ("D", 1), ("E", 7));
		// Inserted directly, so Active keeps the bool default false and the Active filter must
		// exclude it, even though age 4 would fall between A and B.
		await repository.InsertAsync(new Customer { Name = "Inactive", Age = 4 });
		var order = new[] { new PropertyOrder("Age", descending: true) };
		var filter = Filter.Equal("Active", new Value { BooleanValue = true });

		var names = new List<string>();
		QueryResult<Customer> page = null;
		do {
			// The previous page is passed back to continue from its cursor; on the first pass it
			// is null, which starts from the beginning.
			page = await repository.QueryAsync<Customer>(filter, order, limit: 2, continueWith: page);
			names.AddRange(page.Data.Select(c => c.Name));
		} while(page.StartCursor != null);
		Assert.Equal(new[] { "C", "E", "A", "B", "D" }, names);

		// The example sets only Active, so the unset Name and the default Age 0 add no conditions.
		var first = await repository.QueryAsync(new Customer { Active = true }, order: order, limit: 3);
		// The second page of limit 3 holds the remaining two entities, and because fewer than the
		// limit are left, no cursor is returned.
		var second = await repository.QueryAsync(new Customer { Active = true }, order: order, limit: 3, continueWith: first);
		Assert.Equal(new[] { "C", "E", "A" }, first.Data.Select(c => c.Name));
		Assert.Equal(new[] { "B", "D" }, second.Data.Select(c => c.Name));
		Assert.Null(second.StartCursor);
	}

	[Fact]
	public async Task QueryEverythingReadsAllPagesAndFiltersOnlyBySetValuesAndNestedModels() {
		var repository = Store.NewRepository();
		await repository.InsertAsync(new[] {
			new Customer { Name = "Ann", Age = 30, Active = true, Address = new Address { City = "Oslo", Street = "Main", Country = new Country { Name = "NO" } } },
			new Customer { Name = "Ann", Age = 0, Address = new Address { City = "Rome" } },
			new Customer { Name = "Bob", Age = 30, Address = new Address { City = "Oslo" } }
		});
		// Stored in namespace "other", so the counts and example queries on the default namespace
		// below must not include it.
		await repository.InsertAsync(new Customer { Name = "Ann" }, "other");

		Assert.Equal(3, (await repository.QueryAsync<Customer>(DefaultNamespace)).Count());
		// Age 0 in the example is a default and is not filtered on, so both Anns (ages 0 and 30)
		// match.
		Assert.Equal(new[] { 0, 30 }, (await repository.QueryAsync(new Customer { Name = "Ann" }, DefaultNamespace)).Select(c => c.Age).OrderBy(a => a));
		// A value set on a nested model becomes a filter on the embedded property, which matches
		// Ann and Bob in Oslo.
		var inOslo = await repository.QueryAsync(new Customer { Address = new Address { City = "Oslo" } }, DefaultNamespace);
		Assert.Equal(new[] { "Ann", "Bob" }, Names(inOslo));
		// Filtering works two levels deep through Address to Country.
		Assert.Equal(new[] { "Ann" }, Names(await repository.QueryAsync(new Customer { Address = new Address { Country = new Country { Name = "NO" } } }, DefaultNamespace)));
		Assert.Single(await repository.QueryAsync(new Customer { Name = "Ann" }, "other"));
	}

	[Fact]
	public async Task OrGroupsGiveTheUnionWithEachEntityOnceUpToTheLimit() {
		var repository = await WithCustomers(("Ann", 30), ("Bob", 30), ("Cid", 40), ("Dan", 50));
		// The filters are ORed: Age 30 gives Ann and Bob, Name Ann gives Ann again, and Name Cid
		// gives Cid, so the union has each entity only once.
		var byFilters = await repository.QueryAsync<Customer>(new[] {
			Filter.Equal("Age", new Value { IntegerValue = 30 }),
			Filter.Equal("Name", "Ann"),
			Filter.Equal("Name", "Cid")
		});
		Assert.Equal(new[] { "Ann", "Bob", "Cid" }, Names(byFilters));

		var byExamples = await repository.QueryAsync(new[] { new Customer { Age = 30 }, new Customer { Name = "Dan" } });
		Assert.Equal(new[] { "Ann", "Bob", "Dan" }, Names(byExamples));

		// The limit caps the union at two, and the expected names are the two Age 30 matches.
		var limited = await repository.QueryAsync(new[] { new Customer { Age = 30 }, new Customer { Name = "Dan" } }, limit: 2);
		Assert.Equal(new[] { "Ann", "Bob" }, Names(limited));
	}

	[Fact]
	public async Task AncestorQueriesGiveOnlyWhatIsStoredUnderTheParent() {
		var repository = Store.NewRepository();
		var ann = new Customer { Name = "Ann" };
		var bob = new Customer { Name = "Bob" };
		await repository.InsertAsync(new[] { ann, bob });
		// Key id 0 under a customer's key asks for a generated id with that customer as parent;
		// the insert writes the full key back.
		var orders = new[] {
			new Order { Id = LongKey.Get(0, "Order", ann.Id), Item = "pen" },
			new Order { Id = LongKey.Get(0, "Order", ann.Id), Item = "ink" },
			new Order { Id = LongKey.Get(0, "Order", bob.Id), Item = "pen" }
		};
		await repository.InsertAsync(orders);
		await repository.InsertAsync(new Tag { Id = StringKey.Get("vip", "Tag", ann.Id), Label = "VIP" });
		await repository.InsertAsync(new Tag { Id = StringKey.Get("vip", "Tag", bob.Id), Label = "Other" });

		var annOrders = await repository.QueryByAncestorAsync<Order>(ann.Id);
		Assert.Equal(new[] { "ink", "pen" }, annOrders.Data.Select(o => o.Item).OrderBy(i => i));
		// Each of Ann's orders has exactly one ancestor, and it is Ann's key.
		Assert.All(annOrders.Data, o => Assert.Equal((long) ann.Id, (long) (LongKey) o.Id.AncestorPath.Single()));
		var annPens = await repository.QueryByAncestorAsync(ann.Id, new Order { Item = "pen" });
		Assert.Equal(orders[0].Id, annPens.Data.Single().Id);
		// Keys-only ancestor query by example: only Bob's pen matches, and its key must equal
		// orders[2].Id.
		var keys = await repository.QueryByAncestorKeysOnlyAsync(bob.Id, new Order { Item = "pen" });
		Assert.Equal(new[] { (long) orders[2].Id }, keys.Data.Select(k => (long) (LongKey) k));
		var tags = await repository.QueryByAncestorAsync<Tag>(ann.Id);
		Assert.Equal("VIP", tags.Data.Single().Label);
		Assert.Equal("Other", (await repository.GetByIdAsync<Tag>(StringKey.Get("vip", "Tag", bob.Id))).Label);
	}

	[Fact]
	public async Task KeysOnlyQueriesGiveKeysOfTheModelsKeyType() {
		var repository = await WithCustomers(("Ann", 30), ("Bob", 30), ("Cid", 40));
		// Maps id to name so that the keys returned below can be checked against the stored
		// customers.
		var all = (await repository.QueryAsync<Customer>(DefaultNamespace)).ToDictionary(c => (long) c.Id, c => c.Name);

		// Limit 1 over the two Age 30 customers splits them over two pages joined by the cursor.
		var firstPage = await repository.QueryKeysOnlyAsync(new Customer { Age = 30 }, limit: 1);
		var secondPage = await repository.QueryKeysOnlyAsync(new Customer { Age = 30 }, limit: 1, continueWith: firstPage);
		var paged = firstPage.Data.Concat(secondPage.Data).ToArray();
		// Keys come back typed as the model's key type, LongKey for Customer, not as raw Datastore
		// keys.
		Assert.All(paged, key => Assert.IsType<LongKey>(key));
		Assert.Equal(new[] { "Ann", "Bob" }, paged.Select(k => all[(long) (LongKey) k]).OrderBy(n => n));

		Assert.Equal(new[] { "Ann", "Bob" }, (await repository.QueryKeysOnlyAsync(new Customer { Age = 30 }, DefaultNamespace)).Select(k => all[(long) (LongKey) k]).OrderBy(n => n));
		Assert.Equal(all.Keys.OrderBy(k => k), (await repository.QueryKeysOnlyAsync<Customer>(DefaultNamespace)).Select(k => (long) (LongKey) k).OrderBy(k => k));
	}

	[Fact]
	public async Task FilterBuilderLeavesValueTypeDefaultsOutUnlessAskedToKeepThem() {
		var repository = Store.NewRepository();
		await repository.InsertAsync(new[] {
			new Customer { Name = "Ann", Age = 30, Active = true },
			new Customer { Name = "Ann", Age = 0, Active = false },
			new Customer { Name = "Bob", Age = 0 }
		});
		var builder = repository.CreateFilterBuilder<Customer>();

		// By default the builder drops Age 0 and Active false from the example, so only Name Ann
		// is filtered and both Anns match.
		var withoutDefaults = await repository.QueryAsync<Customer>(builder.BuildFilterByObject(new Customer { Name = "Ann" }));
		// Keeping defaults adds Age = 0 and Active = false, so only the second Ann (age 0)
		// matches, and Bob is already excluded by name.
		var withDefaults = await repository.QueryAsync<Customer>(builder.BuildFilterByObject(new Customer { Name = "Ann" }, true));

		Assert.Equal(new[] { 0, 30 }, withoutDefaults.Data.Select(c => c.Age).OrderBy(a => a));
		Assert.Equal(new[] { 0 }, withDefaults.Data.Select(c => c.Age));
	}

	[Fact]
	public async Task NamespacesKeepDataApartAndTheMandatoryPolicyRequiresOne() {
		// Under this policy every call must name a namespace.
		var repository = Store.NewRepository(DatastoreRepositoryPolicy.StoreNamespaceMandatoryValidation);
		var ann = new Customer { Name = "Ann" };

		// Without a namespace the insert is rejected before anything is written.
		await Assert.ThrowsAsync<StoreNamespaceValidationException>(() => repository.InsertAsync(ann));
		// A namespace made only of whitespace is rejected as well.
		await Assert.ThrowsAsync<StoreNamespaceValidationException>(() => repository.QueryAsync<Customer>(" "));
		// CreateFilterBuilder takes no namespace argument here and throws synchronously under this
		// policy.
		Assert.Throws<StoreNamespaceValidationException>(() => repository.CreateFilterBuilder<Customer>());
		await repository.InsertAsync(ann, "tenant-a");

		Assert.Equal("Ann", (await repository.GetByIdAsync<Customer>(ann.Id, "tenant-a")).Name);
		// The same key in another namespace is a different entity, so the lookup gives null.
		Assert.Null(await repository.GetByIdAsync<Customer>(ann.Id, "tenant-b"));
		Assert.Empty(await repository.QueryAsync<Customer>("tenant-b"));
	}

	[Fact]
	public async Task TypedRepositoryForwardsEveryCallThroughItsInterface() {
		// Every call goes through the generic interface, so the checks below cover what
		// CustomerRepository exposes through it; the namespace argument is named tenantId.
		IDatastoreRepository<Customer, LongKey> repository = new CustomerRepository(DatastoreConnectionFactory.CreateForEmulator(Guid.NewGuid().ToString("N")));
		var ann = new Customer { Name = "Ann", Age = 30 };
		var bob = new Customer { Name = "Bob", Age = 40 };
		var cid = new Customer { Name = "Cid", Age = 50 };

		await repository.InsertAsync(ann, "t");
		await repository.InsertAsync(new[] { bob, cid }, "t");
		ann.Age = 31;
		await repository.UpdateAsync(ann, "t");
		bob.Age = 41;
		await repository.UpdateAsync(new[] { bob }, "t");
		cid.Age = 51;
		await repository.UpsertAsync(cid, "t");
		var dan = new Customer { Name = "Dan", Age = 60 };
		await repository.UpsertAsync(new[] { dan }, "t");

		Assert.Equal(31, (await repository.GetByIdAsync(ann.Id, "t")).Age);
		Assert.Equal(new[] { 41, 51, 60 }, (await repository.GetByIdAsync(new[] { bob.Id, cid.Id, dan.Id }, "t")).Select(c => c.Age));
		// Without the namespace, the lookup targets the default namespace, where Ann was never
		// written.
		Assert.Null(await repository.GetByIdAsync(ann.Id));
		await repository.DeleteByIdAsync(ann.Id, "t");
		await repository.DeleteByIdAsync(new[] { bob.Id }, "t");
		// An empty example adds no conditions, and limit 5 is above the two entities left after
		// the deletes.
		var page = await repository.QueryAsync(new Customer(), limit: 5, tenantId: "t");
		Assert.Equal(new[] { "Cid", "Dan" }, Names(page.Data));
	}
}
