/*
 * Tests how domain objects map to datastore entities and keys and back. It covers a repository
 * round trip for each property type, the kind, index and key rules taken from attributes, keys
 * with ancestors, slash escaping in string keys, key conversions, and typed builders whose key is
 * a plain long or string. Tests that write use a project of their own, while the shared Db only
 * builds keys and entities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galtelix.Orm.Datastore.Connection;
using Google.Cloud.Datastore.V1;
using Xunit;

namespace Galtelix.Orm.Datastore.Tests;

public class MappingTests {
	private static readonly IDatastoreConnection Connection = DatastoreConnectionFactory.CreateForEmulator("mapping");
	private static readonly DatastoreDb Db = DatastoreDb.Create("mapping", "", Connection.Client);

	[Fact]
	public async Task EveryPropertyTypeRoundTripsThroughTheStore() {
		var repository = Store.NewRepository();
		// One value per mapped type: an enum, nullables set and one reference left null, a list,
		// an embedded class, a Circle held through its Shape base, long and string keys as plain
		// properties, and an unindexed property.
		var written = new Everything {
			Text = "text", Number = -7, Big = 1L << 40, Ratio = 0.25, Weight = 1.5f, Flag = true,
			When = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc), Tier = Tier.Gold, Guid = Guid.NewGuid(),
			MaybeNumber = 3, MaybeGuid = Guid.NewGuid(), Nothing = null, Numbers = new List<int> { 1, 2, 3 },
			Address = new Address { City = "Oslo" }, Shape = new Circle { Color = "red", Radius = 2 },
			Owner = LongKey.Get(9, "Customer"), Label = StringKey.Get("x", "Tag"), Notes = "long"
		};

		await repository.InsertAsync(written);
		var read = await repository.GetByIdAsync<Everything>(written.Id);

		Assert.Equal((written.Text, written.Number, written.Big, written.Ratio, written.Weight, written.Flag),
		             (read.Text, read.Number, read.Big, read.Ratio, read.Weight, read.Flag));
		// The date was written as UTC and must come back as the same instant, still with
		// DateTimeKind.Utc.
		Assert.Equal((written.When, DateTimeKind.Utc, written.Tier, written.Guid, written.MaybeNumber, written.MaybeGuid),
		             (read.When, read.When.Kind, read.Tier, read.Guid, read.MaybeNumber, read.MaybeGuid));
		Assert.Null(read.Nothing);
		Assert.Equal(written.Numbers, read.Numbers);
		Assert.Equal("Oslo", read.Address.City);
		// The property is declared as Shape, so getting a Circle back shows that the derived type
		// survives the round trip.
		var circle = Assert.IsType<Circle>(read.Shape);
		Assert.Equal(("red", 2d), (circle.Color, circle.Radius));
		Assert.Equal(written.Owner, read.Owner);
		Assert.Equal(written.Label, read.Label);
		Assert.Equal("long", read.Notes);
		// A local time is stored by its instant: it reads back as its ToUniversalTime value, so
		// the Kind changes but not the moment.
		var local = new Everything { When = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Local) };
		await repository.InsertAsync(local);
		Assert.Equal(local.When.ToUniversalTime(), (await repository.GetByIdAsync<Everything>(local.Id)).When);
	}

	[Fact]
	public void KindIndexFlagsAndTheRequiredKeyComeFromTheAttributes() {
		var entity = new DatastoreObjectBuilder<Everything>().BuildEntity(Db, new Everything { Notes = "n", Text = "t", When = DateTime.UtcNow });

		Assert.Equal("Customer", new DatastoreObjectBuilder<Customer>().Kind);
		// Everything has no Kind attribute, so its kind is the class name, and with no parents the
		// key path holds one element.
		Assert.Equal("Everything", entity.Key.Path.Single().Kind);
		Assert.True(entity.Properties["Notes"].ExcludeFromIndexes);
		Assert.False(entity.Properties["Text"].ExcludeFromIndexes);
		// The key property becomes the key and is not also stored as a property.
		Assert.False(entity.Properties.ContainsKey("Id"));
		// A model with no KindKey property is refused as soon as its builder is made.
		Assert.Throws<ArgumentException>(() => new DatastoreObjectBuilder<NoKey>());
	}

	[Fact]
	public void GetDefaultGivesTheDefaultOfValueAndReferenceTypes() {
		var builder = new DatastoreObjectBuilder<Customer>();

		Assert.Equal(0, builder.GetDefault(typeof(int)));
		Assert.Null(builder.GetDefault(typeof(string)));
	}

	[Fact]
	public void KeysWithKindAndParentsBuildThePathAndReadBackEqual() {
		var builder = new DatastoreObjectBuilder<Order>();
		var parents = new List<IKey> { LongKey.Get(1, "Customer"), StringKey.Get("b", "Shop") };
		var longKey = LongKey.Get(3, "Order", parents);
		var stringKey = StringKey.Get("s", "Tag", LongKey.Get(1, "Customer"));

		var path = builder.BuildKey(Db, longKey).Path;
		// The ancestors come first, in the order given, and the key's own element comes last:
		// Customer 1, Shop "b", Order 3.
		Assert.Equal(new[] { "Customer", "Shop", "Order" }, path.Select(p => p.Kind));
		Assert.Equal((1L, "b", 3L), (path[0].Id, path[1].Name, path[2].Id));
		var readBack = (LongKey) builder.BuildDomainKey(builder.BuildKey(Db, longKey));
		Assert.Equal(longKey, readBack);
		Assert.Equal(new object[] { 1L, "b" }, readBack.AncestorPath.Select(p => p.Key));
		Assert.Equal(stringKey, builder.BuildDomainKey(builder.BuildKey(Db, stringKey), typeof(StringKey)));
		Assert.NotEqual(LongKey.Get(3, "Order", LongKey.Get(2, "Customer")), LongKey.Get(3, "Order", LongKey.Get(1, "Customer")));
		Assert.NotEqual(StringKey.Get("s", "Tag", LongKey.Get(2, "Customer")), stringKey);
		Assert.Contains(readBack, new HashSet<LongKey> { longKey, LongKey.Get(4) });
		// An empty kind and no kind count as the same for equality and hashing, so LongKey.Get(4,
		// "") finds LongKey.Get(4) in the set.
		Assert.Contains(LongKey.Get(4, ""), new HashSet<LongKey> { longKey, LongKey.Get(4) });
		Assert.Contains(StringKey.Get("s", "Tag", LongKey.Get(1, "Customer")), new HashSet<StringKey> { stringKey });
	}

	[Fact]
	public async Task SlashesInStringKeysAreStoredAsArrowsAndReadBackAsSlashes() {
		var repository = Store.NewRepository();
		var tag = new Tag { Id = "a/b", Label = "slash" };

		await repository.InsertAsync(tag);

		// In the stored key name each slash is replaced by an arrow; KeySafe exposes that stored
		// form, while Key gives back the slash.
		Assert.Equal("a→b", new DatastoreObjectBuilder<Tag>().BuildKey(Db, tag.Id).Path.Single().Name);
		var read = await repository.GetByIdAsync<Tag>(StringKey.Get("a/b"));
		Assert.Equal(("a/b", "a→b", "slash"), (read.Id.Key, read.Id.KeySafe, read.Label));
	}

	[Fact]
	public void KeyConversionsHoldTheValueOrRefuseNull() {
		Assert.Equal(5L, ((LongKey) 5L).Key);
		Assert.Throws<ArgumentNullException>(() => (long) (LongKey) null);
		// A blank string converts to a null StringKey rather than a key, which is why the
		// comparison with "n" below is false.
		Assert.Null((StringKey) " ");
		Assert.Equal("n", ((StringKey) "n").Key);
		Assert.True(LongKey.Get(5) == "5");
		Assert.False((StringKey) " " == "n");
		Assert.True(LongKey.Get(5).IsRootKey);
		Assert.False(LongKey.Get(5, "Order", LongKey.Get(1, "Customer")).IsRootKey);
	}

	[Fact]
	public async Task TypedKeyBuilderMapsLongAndStringKeys() {
		var products = new DatastoreObjectBuilder<Product, long>();
		var skus = new DatastoreObjectBuilder<Sku, string>();

		// Id is 0 here, and the key is left incomplete, with no id or name.
		var incomplete = products.BuildEntity(Db, new Product { Name = "pen", Stock = 3 });
		Assert.Equal(Key.Types.PathElement.IdTypeOneofCase.None, incomplete.Key.Path.Single().IdTypeCase);
		var norway = new Address { Country = new Country { Name = "NO" } };
		var entity = products.BuildEntity(Db, new Product { Id = 42, Name = "pen", Stock = 3, Address = norway });
		var product = products.BuildDomainObject(entity);
		Assert.Equal((42L, "pen", 3), (product.Id, product.Name, product.Stock));
		var child = products.BuildEntity(Db, new Product { Name = "pen" });
		// This gives the entity a key under a Shed parent. Both the object's Id and GetDomainKey
		// read only the last path element, 901, and ignore the parent's 900.
		child.Key = new KeyFactory(Db.CreateKeyFactory("Shed").CreateKey(900), "Product").CreateKey(901);
		Assert.Equal((901L, 901L), (products.BuildDomainObject(child).Id, products.GetDomainKey(child.Key)));
		var made = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Local);
		var sku = skus.BuildDomainObject(skus.BuildEntity(Db, new Sku { Code = "A-1", Name = "pen", Made = made }));
		Assert.Equal(("A-1", "pen", made.ToUniversalTime()), (sku.Code, sku.Name, sku.Made));
		Assert.Equal("A-1", skus.GetDomainKey(skus.BuildKey(Db, "A-1")));
		var blank = new Sku();
		// SetDomainKey writes the key's name into Code, the property marked with KindKey(false).
		skus.SetDomainKey(blank, skus.BuildKey(Db, "A-2"));
		Assert.Equal("A-2", blank.Code);
		var parts = new DatastoreObjectBuilder<Part, long>();
		Assert.Equal(7L, parts.BuildDomainObject(parts.BuildEntity(Db, new Part { Number = 7 })).Number);

		var db = DatastoreDb.Create(Guid.NewGuid().ToString("N"), "", Connection.Client);
		await db.InsertAsync(entity, products.BuildEntity(db, new Product { Name = "ink", Stock = 3 }));
		// This is a query by example. The ink entity shares the pen's Stock but not its Name or
		// its nested Address.Country.Name, so only the pen entity with id 42 matches.
		var found = await db.RunQueryAsync(new Query("Product") { Filter = products.BuildFilter(new Product { Name = "pen", Stock = 3, Address = norway }) });
		Assert.Equal(42L, products.GetDomainKey(found.Entities.Single().Key));
		Assert.Equal("Name", DatastoreObjectBuilder<Product, long>.GetPropertyName(x => x.Name));
	}
}
