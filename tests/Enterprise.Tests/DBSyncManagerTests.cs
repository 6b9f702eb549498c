/*
 * Tests how a terminal host keeps its database in step with a server it reaches through
 * ApiServerClient. Each test builds its own server and host with Start, which seeds the server
 * with at least one row in every table listed in Synced and seeds a document type and a stock
 * tracking type on both sides. After each sync, AssertSameRows compares the raw rows of those
 * tables. Other tests save documents on one side and check which ones reach the other: the
 * terminal's own series, documents bound for a location under its building, a document's related
 * rows, and failed or disconnected pushes.
 */
using ApiServer;
using BarnEntry;
using BarnEntry.Managers;
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DB.Interfaces;
using Shared.Interfaces;

namespace Enterprise.Tests;

public class DBSyncManagerTests
{
    /// <summary>
    /// Ids shared by every test. Start writes TerminalId into the host's settings file and gives
    /// that terminal OwnSeries and the location Store, which is a child of Building. Elsewhere has
    /// no parent.
    /// </summary>
    private static readonly Guid TerminalId = Guid.NewGuid(), OwnSeries = Guid.NewGuid(), OtherSeries = Guid.NewGuid(),
        Building = Guid.NewGuid(), Store = Guid.NewGuid(), Elsewhere = Guid.NewGuid(), ProductId = Guid.NewGuid(),
        UomId = Guid.NewGuid(), DocType = Guid.NewGuid(), LotTracking = Guid.NewGuid();

    // every table SyncAll fills
    private static readonly Type[] Synced =
    [
        typeof(Address), typeof(Carrier), typeof(Company), typeof(Customer), typeof(Driver), typeof(EggGrade),
        typeof(EggProductionSystem), typeof(EggSize), typeof(Employee), typeof(HandlingUnitType), typeof(Location),
        typeof(LocationType), typeof(LotType), typeof(PackSpec), typeof(PackSpecLevel), typeof(PackSpecMaterial),
        typeof(PackSpecProduct), typeof(Product), typeof(ProductHandlingUnitTypeMapping), typeof(ProductPackaging),
        typeof(ReportFile), typeof(Series), typeof(Supplier), typeof(Terminal), typeof(TerminalTemplate),
        typeof(TerminalTemplateScreen), typeof(TradeLot), typeof(UOM), typeof(UOMCategory), typeof(User), typeof(Vehicle)
    ];

    /// <summary>
    /// Each SyncAll must leave the raw tables equal, whether it follows the first copy, an update
    /// or a batch of deletions on the server.
    /// </summary>
    [Fact]
    public async Task SyncAll_CopiesEveryTableAndThenTheChanges()
    {
        using var server = new ApiServerClient();
        using var host = await Start(server);
        var sync = host.Get<DBSyncManager>();

        await sync.SyncAll();
        AssertSameRows(server, host);
        var terminals = await host.Get<ITerminalRepository>().GetAllAsync();
        Assert.Equal(OwnSeries, terminals.Single(t => t.Id == TerminalId).SeriesId);
        // The second seeded terminal refers to TerminalId as its document printer, so this checks
        // that the reference survives the copy.
        Assert.Equal(TerminalId, terminals.Single(t => t.Id != TerminalId).DocumentPrinterTerminalId);

        var carrier = (await server.Get<ICarrierRepository>().GetAllAsync()).Single();
        carrier.Name = "Changed";
        await server.Get<ICarrierRepository>().UpdateAsync(carrier);
        await sync.SyncAll();
        AssertSameRows(server, host);
        Assert.Equal("Changed", (await host.Get<ICarrierRepository>().GetAllAsync()).Single().Name);

        // rows deleted on the server after the first sync are deleted on the terminal too
        async Task Delete<T>() where T : BaseDbEntity
        {
            var rows = server.Get<IBaseEntityRepository<T>>();
            await rows.DeleteAsync((await rows.GetAllAsync()).First());
        }
        // Each of these 14 tables loses its first row. AssertSameRows reads the tables with raw
        // SQL, past the repositories, so it compares whatever DeleteAsync leaves behind, and it
        // still needs every table to be non-empty on the server.
        await Delete<Customer>(); await Delete<Driver>(); await Delete<EggProductionSystem>(); await Delete<Employee>();
        await Delete<HandlingUnitType>(); await Delete<LocationType>(); await Delete<LotType>(); await Delete<Product>();
        await Delete<ReportFile>(); await Delete<Supplier>(); await Delete<UOM>(); await Delete<UOMCategory>(); await Delete<User>(); await Delete<Vehicle>();
        await sync.SyncAll();
        AssertSameRows(server, host);

        // PackSpecMaterial is checked through the host's repository instead, which must return
        // nothing after the sync.
        var materials = server.Get<IPackSpecMaterialRepository>();
        await materials.DeleteAsync((await materials.GetAllAsync()).Single());
        await sync.SyncAll();
        Assert.Empty(await host.Get<IPackSpecMaterialRepository>().GetAllAsync());
    }

    /// <summary>
    /// Three documents are in play: one on the host in OwnSeries with a lot and a new handling
    /// unit, one on the server in OtherSeries bound for Store inside the terminal's building, and
    /// one bound for Elsewhere. Only the first two should cross over.
    /// </summary>
    [Fact]
    public async Task SyncAll_PushesOwnSeriesAndBringsOtherSeriesOfTheBuilding()
    {
        using var server = new ApiServerClient();
        using var host = await Start(server);
        var sync = host.Get<DBSyncManager>();
        await sync.SyncAll();
        var lot = await host.Get<ILotRepository>().AddAsync(new Lot { SeriesId = OwnSeries, ProductId = ProductId, Code = "L1" });
        var own = await Save(host.Get<IDocumentService>(), OwnSeries, lot);
        var theirs = await Save(server.Get<IDocumentService>(), OtherSeries, destination: Store);
        var outside = await Save(server.Get<IDocumentService>(), OtherSeries, destination: Elsewhere);

        await sync.SyncAll();

        // The handling unit comes from the DestinationHandlingUnit = new() that Save adds when it
        // is given a lot.
        Assert.Single(await server.Get<IHandlingUnitRepository>().GetAllAsync(new HandlingUnitFilter { SeriesId = OwnSeries }));
        Assert.NotNull(await server.Get<ILotRepository>().FindByIdAsync(lot.Id!.Value));
        Assert.NotNull(await server.Get<IDocumentService>().FindByIdAsync(own.Id!.Value));
        Assert.NotNull(await host.Get<IDocumentService>().FindByIdAsync(theirs.Id!.Value));
        Assert.Null(await host.Get<IDocumentService>().FindByIdAsync(outside.Id!.Value));
    }

    [Fact]
    public async Task SyncDocumentAndTrySyncDocument_PushTheDocumentAndItsRelated()
    {
        using var server = new ApiServerClient();
        using var host = await Start(server);
        var sync = host.Get<DBSyncManager>();
        // Connects before the first SyncAll. The last test shows that a connection made before any
        // SyncAll syncs nothing.
        await server.ConnectAsync();
        await sync.SyncAll();
        var documents = host.Get<IDocumentService>();
        var serverDocuments = server.Get<IDocumentService>();

        var plain = await Save(documents, OwnSeries);
        // A document with no origin line yields a single entry.
        Assert.Single(await sync.SyncDocument(plain.Id!.Value));
        Assert.NotNull(await serverDocuments.FindByIdAsync(plain.Id!.Value, ["DocumentLines"]));

        var lot = await host.Get<ILotRepository>().AddAsync(new Lot { SeriesId = OwnSeries, ProductId = ProductId, Code = "L1" });
        var origin = await Save(documents, OwnSeries, lot);
        // The line of this document names the origin's line, so TrySyncDocument must also push the
        // origin document, its lot and its handling unit.
        var document = await Save(documents, OwnSeries, origin: origin.DocumentLines![0]);
        Assert.True(await sync.TrySyncDocument(document.Id!.Value));
        Assert.NotNull(await serverDocuments.FindByIdAsync(document.Id!.Value));
        Assert.NotNull(await serverDocuments.FindByIdAsync(origin.Id!.Value));
        Assert.NotNull(await server.Get<ILotRepository>().FindByIdAsync(lot.Id!.Value));
        Assert.Single(await server.Get<IHandlingUnitRepository>().GetAllAsync(new HandlingUnitFilter { SeriesId = OwnSeries }));
    }

    [Fact]
    public async Task TrySyncDocument_IsFalseWhenDisconnectedOrThePushFails()
    {
        using var server = new ApiServerClient();
        using var host = await Start(server);
        var sync = host.Get<DBSyncManager>();
        await server.ConnectAsync();
        await sync.SyncAll();
        var localOnlyType = Guid.NewGuid();
        // This document type exists only on the host, so the server cannot accept a document that
        // uses it.
        await Seed(host.Get<AppDbContext>(), new DocumentType { Id = localOnlyType, Code = "X" });

        var unknownToServer = await Save(host.Get<IDocumentService>(), OwnSeries, type: localOnlyType);
        Assert.False(await sync.TrySyncDocument(unknownToServer.Id!.Value));

        // Once disconnected, TrySyncDocument returns false and the server stays without the
        // document.
        server.Disconnect();
        var document = await Save(host.Get<IDocumentService>(), OwnSeries);
        Assert.False(await sync.TrySyncDocument(document.Id!.Value));
        Assert.Null(await server.Get<IDocumentService>().FindByIdAsync(document.Id!.Value));
    }

    [Fact]
    public async Task Connected_RunsSyncAllOnceTheFirstIsDone()
    {
        using var server = new ApiServerClient();
        using var host = await Start(server);
        var sync = host.Get<DBSyncManager>();

        // Connecting before any SyncAll has run leaves the host's carrier table empty.
        await server.ConnectAsync();
        Assert.Empty(await host.Get<ICarrierRepository>().GetAllAsync());

        await sync.SyncAll();
        var carrier = (await server.Get<ICarrierRepository>().GetAllAsync()).Single();
        carrier.Name = "Changed";
        await server.Get<ICarrierRepository>().UpdateAsync(carrier);
        server.Disconnect();
        await server.ConnectAsync();
        // Checked straight after ConnectAsync returns, with no explicit SyncAll, so the sync
        // started by the reconnection must be done by then.
        Assert.Equal("Changed", (await host.Get<ICarrierRepository>().GetAllAsync()).Single().Name);
    }

    /// <summary>The server with a row in every synced table, the terminal's host with its settings file, and the fixed rows both hold.</summary>
    private static async Task<TestHost> Start(ApiServerClient server)
    {
        // The host reads its terminal id from this JSON file, for example {"TerminalId":"<guid>"}.
        var settings = Path.GetTempFileName();
        await File.WriteAllTextAsync(settings, $"{{\"TerminalId\":\"{TerminalId}\"}}");
        var host = new TestHost(s => s.AddBarnEntry(settings).AddApiServer(server));
        foreach (var context in new[] { server.Get<AppDbContext>(), host.Get<AppDbContext>() })
        {
            // DocumentType and StockTrackingType are not in Synced, so both sides get the same
            // rows directly.
            await Seed(context, new DocumentType { Id = DocType, Code = "GR" }, new StockTrackingType { Id = LotTracking, Code = "lot" });
        }
        // Every type in Synced gets at least one row, so Assert.NotEmpty in AssertSameRows holds
        // after the first sync. Rows with an explicit Id keep it because Seed only fills a null
        // Id.
        await Seed(server.Get<AppDbContext>(),
            new Address(), new Carrier { Name = "C" }, new Company { Id = Guid.Empty }, new Customer { Name = "Shop" },
            new Driver(), new EggGrade(), new EggProductionSystem { Code = 1 }, new EggSize(), new Employee(), new HandlingUnitType(),
            new Location { Id = Building }, new Location { Id = Store, ParentId = Building, HasStock = true },
            new Location { Id = Elsewhere, HasStock = true }, new LocationType(), new LotType(), new PackSpec(), new PackSpecLevel(),
            new PackSpecMaterial(), new PackSpecProduct(), new Product { Id = ProductId, UOMId = UomId, StockTrackingTypeId = LotTracking },
            new ProductHandlingUnitTypeMapping(), new ProductPackaging(), new ReportFile { Name = "R", Data = [1] },
            new Series { Id = OwnSeries, Code = "A" }, new Series { Id = OtherSeries, Code = "B" }, new Supplier(),
            new Terminal { Id = TerminalId, SeriesId = OwnSeries, LocationId = Store },
            new Terminal { DocumentPrinterTerminalId = TerminalId }, new TerminalTemplate(), new TerminalTemplateScreen(),
            new TradeLot(), new UOM { Id = UomId, Factor = 1 }, new UOMCategory(), new User(), new Vehicle());
        return host;
    }

    private static async Task Seed(AppDbContext context, params BaseDbEntity[] rows)
    {
        foreach (var row in rows)
        {
            // Keeps any preset Id and stamps both timestamps with the same instant.
            row.Id ??= Guid.NewGuid();
            row.CreatedAt = row.UpdatedAt = DateTime.UtcNow;
        }
        context.AddRange(rows);
        await context.SaveChangesAsync();
        // Detaches the seeded instances, so later queries and updates on the same context start
        // with no tracked entities.
        context.ChangeTracker.Clear();
    }

    /// <summary>Saves a one-line document; with a lot, the line allocates it to a new handling unit.</summary>
    private static async Task<Document> Save(IDocumentService documents, Guid series, Lot? lot = null, Guid? destination = null,
        DocumentLine? origin = null, Guid? type = null)
    {
        // Always one unit of ProductId in UomId. The allocation exists only when a lot is given.
        var line = new DocumentLine
        {
            ProductId = ProductId, UOMId = UomId, Quantity = 1, OriginDocumentLineId = origin?.Id,
            DocumentLineAllocations = lot == null ? [] : [new() { ProductId = ProductId, UOMId = UomId, Quantity = 1, Lot = lot, DestinationHandlingUnit = new() }]
        };
        var document = await documents.SaveDocumentAsync(new Document
        {
            DocumentType = new() { Id = type ?? DocType }, Series = new() { Id = series }, Date = DateTime.Today,
            DestinationLocationId = destination, DocumentLines = [line]
        });
        // Puts the local line back on the returned document, so callers can pass DocumentLines![0]
        // as an origin, whose Id becomes OriginDocumentLineId.
        document.DocumentLines = [line];
        return document;
    }

    private static void AssertSameRows(ApiServerClient server, TestHost host)
    {
        // The server side must be non-empty, and the host must match it row for row in Id order.
        foreach (var type in Synced)
        {
            var rows = Rows(server.Get<AppDbContext>(), type);
            Assert.NotEmpty(rows);
            Assert.Equal(rows, Rows(host.Get<AppDbContext>(), type));
        }
    }

    private static List<string> Rows(AppDbContext context, Type type)
    {
        using var command = context.Database.GetDbConnection().CreateCommand();
        // SELECT * takes every column, timestamps included, so a sync has to copy each value
        // exactly and not only the business fields.
        command.CommandText = $"SELECT * FROM \"{context.Model.FindEntityType(type)!.GetTableName()}\" ORDER BY Id";
        using var reader = command.ExecuteReader();
        var rows = new List<string>();
        while (reader.Read())
        {
            // Each row becomes one string of all its column values joined by "|". This lets the
            // lists be compared with Assert.Equal.
            rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
        }
        return rows;
    }
}
