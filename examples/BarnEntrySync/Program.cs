/*
 * Seeds an in-process server with fixed rows, reference data and a terminal, then builds the
 * terminal's services over an in-memory SQLite database, pulls the server's data into it, and
 * pushes back one locally saved document. The order matters: fixed rows exist on both sides before
 * anything refers to them, settings.json names the terminal before its services are created, and
 * the server is connected before syncing.
 */
using ApiServer;
using BarnEntry;
using BarnEntry.Configuration;
using BarnEntry.Managers;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB;
using Shared.DB.Interfaces;
using Shared.Interfaces;
using System.Text.Json;

// The central server's stand-in: the rows every database holds, then a little reference data.
var deliveryNoteId = new Guid("00000000-0000-0000-0001-000000000010");
var barnEntryTypeId = new Guid("00000000-0000-0000-0009-000000000001");
var portugalId = new Guid("00000000-0000-0000-0008-000000000001");
using var server = new ApiServerClient();
await AddFixedRows(server.Get<AppDbContext>());
await server.Get<ICompanyRepository>().AddAsync(new Company { Id = Guid.Empty });
var series = await server.Get<ISeriesService>().SaveAsync(new Series { Code = "A" });
var building = await server.Get<ILocationTypeService>().SaveAsync(new LocationType { IsRoot = true });
var room = await server.Get<ILocationTypeService>().SaveAsync(new LocationType());
var barn = await server.Get<ILocationService>().SaveAsync(new Location { Name = "Barn 1", Code = "B1", TypeId = building!.Id, CountryId = portugalId });
// The store sits under the barn and holds stock, and the terminal created below is placed in it.
var store = await server.Get<ILocationService>().SaveAsync(new Location { Name = "Egg store", Code = "S1", TypeId = room!.Id, ParentId = barn!.Id, HasStock = true });
var uom = await server.Get<IUOMService>().SaveAsync(new UOM { Name = "Unit", Abbreviation = "un", Factor = 1 });
var product = await server.Get<IProductService>().SaveAsync(new Product
{
    Name = "Eggs L", Reference = "EL", UOMId = uom!.Id, ActivityStatusId = ActivityStatus.ActiveId, ProductTypeId = ProductType.RawEggId
});
await server.Get<ICustomerService>().SaveAsync(new Customer { Name = "Egg shop", Code = "C1" });
var terminal = await server.Get<ITerminalService>().SaveAsync(new Terminal
{
    Code = "T1", TerminalTypeId = barnEntryTypeId, SeriesId = series!.Id, LocationId = store!.Id
});

// The terminal: settings.json beside the program holding its id, its local database, and the server.
var settingsPath = Path.Combine(AppContext.BaseDirectory, "settings.json");
File.WriteAllText(settingsPath, JsonSerializer.Serialize(new BarnEntrySettings { TerminalId = terminal!.Id.ToString()! }));
// An in-memory SQLite database lasts only while this connection is open, so it is opened before
// EnsureCreated and kept open until the program ends.
using var connection = new SqliteConnection("Data Source=:memory:");
connection.Open();
using var provider = new ServiceCollection().AddSharedDB(connection).AddBarnEntry().AddApiServer(server).BuildServiceProvider();
using var scope = provider.CreateScope();
var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
db.Database.EnsureCreated();
// The local database gets the same fixed rows, with the same ids, that the server received above.
await AddFixedRows(db);
await server.ConnectAsync();

var syncManager = scope.ServiceProvider.GetRequiredService<DBSyncManager>();
// Counts are taken before syncing so that only changed tables are printed; a table going from 0
// rows to 1 prints as 1, and an unchanged table is skipped.
var before = Counts();
await syncManager.SyncAll();
Console.WriteLine("Synced from the server (rows per table):");
foreach (var (table, count) in Counts().Where(c => c.Value != before[c.Key]))
{
    Console.WriteLine($"  {table}: {count}");
}

// The document type is given only by its id, which matches the delivery note row seeded on both
// sides.
var document = await scope.ServiceProvider.GetRequiredService<IDocumentService>().SaveDocumentAsync(new Document
{
    DocumentType = new DocumentType { Id = deliveryNoteId },
    Series = series,
    Date = DateTime.Today,
    DocumentLines = [new DocumentLine { ProductId = product!.Id, UOMId = uom.Id, Quantity = 360 }]
});
// The Id is read with Value, so it must have been set by SaveDocumentAsync.
var pushed = await syncManager.TrySyncDocument(document.Id!.Value);
Console.WriteLine($"Document {document.Barcode} saved locally, pushed to the server: {pushed}");

async Task AddFixedRows(AppDbContext context)
{
    context.AddRange(
        new ActivityStatus { Id = ActivityStatus.ActiveId, Code = "active" },
        new ProductType { Id = ProductType.RawEggId, Code = "rawegg" },
        new DocumentType { Id = deliveryNoteId, Code = "GR", Description = "Delivery note" },
        new TerminalType { Id = barnEntryTypeId, Code = "barnentry" },
        new Country { Id = portugalId, Name = "Portugal", Iso2 = "PT" });
    await context.SaveChangesAsync();
}

// SqlQueryRaw over a scalar type reads a column named Value, hence the alias; table names are
// quoted, and two entity types sharing one table would make ToDictionary throw.
Dictionary<string, int> Counts() => db.Model.GetEntityTypes().Select(t => t.GetTableName()!).ToDictionary(
    table => table,
    table => db.Database.SqlQueryRaw<int>($"SELECT COUNT(*) AS \"Value\" FROM \"{table}\"").AsEnumerable().Single());
