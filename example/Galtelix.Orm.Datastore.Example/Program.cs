/*
 * Walks one repository through the main calls on a Book kind in namespace "example": it inserts
 * three books, queries by example, pages through all books ordered by year, reads one back by id,
 * then deletes it and lists what is left, printing each step.
 */
using System;
using System.Linq;
using Galtelix.Orm.Datastore;
using Galtelix.Orm.Datastore.Connection;
using Galtelix.Orm.Datastore.Repository;
using Google.Cloud.Datastore.V1;

// Connects to the emulator on localhost:8081 (here, the in-memory stand-in under stubs/).
var repository = new DatastoreRepository(DatastoreConnectionFactory.CreateForEmulator("example"));
const string storeNamespace = "example";

var books = new[] {
	new Book { Title = "Dune", Author = "Herbert", Year = 1965 },
	new Book { Title = "Emma", Author = "Austen", Year = 1815 },
	new Book { Title = "Persuasion", Author = "Austen", Year = 1817 }
};
// The books have no Id before this call, and the next line reads b.Id.Key, so it relies on the
// insert filling each Id in.
await repository.InsertAsync(books, storeNamespace);
Console.WriteLine($"Inserted: {string.Join(", ", books.Select(b => $"{b.Title} #{b.Id.Key}"))}");

var byAusten = await repository.QueryAsync(new Book { Author = "Austen" }, storeNamespace);
Console.WriteLine($"By example (Author = Austen): {string.Join(", ", byAusten.Select(b => b.Title))}");

var page = await repository.QueryAsync<Book>(filter: null, order: new[] { new PropertyOrder("Year") }, limit: 2, storeNamespace: storeNamespace);
while(true) {
	Console.WriteLine($"Page by year: {string.Join(", ", page.Data.Select(b => $"{b.Title} ({b.Year})"))}");
	// The loop ends only when a page comes back with a null StartCursor; each further call passes
	// the previous page as continueWith, with the same order and limit.
	if(page.StartCursor == null) break;
	page = await repository.QueryAsync<Book>(filter: null, order: new[] { new PropertyOrder("Year") }, limit: 2, continueWith: page, storeNamespace: storeNamespace);
}

var dune = await repository.GetByIdAsync<Book>(books[0].Id, storeNamespace);
Console.WriteLine($"By id #{books[0].Id.Key}: {dune.Title} by {dune.Author}");

await repository.DeleteByIdAsync<Book>(books[0].Id, storeNamespace);
var left = await repository.QueryAsync<Book>(storeNamespace);
Console.WriteLine($"After deleting {dune.Title}: {string.Join(", ", left.Select(b => b.Title))}");

[Kind("Book")]
public class Book : IDomainModel {
	[KindKey]
	public LongKey Id { get; set; }
	public string Title { get; set; }
	public string Author { get; set; }
	public int Year { get; set; }
}
