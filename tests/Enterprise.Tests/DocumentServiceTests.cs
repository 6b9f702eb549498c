/*
 * Tests IDocumentService on a single TestHost: saving documents with their lines, allocations,
 * lots, handling units and packaging, numbering and validation, OP documents built from production
 * batches, the queries over a type and series, and sync by timestamp. Each test calls Arrange,
 * which seeds the reference rows (locations, types, series, statuses, units of 1 and 30, a
 * lot-tracked and an untracked product, lot types, production systems) and returns them in a Ref.
 * Ref's Doc, Line and Alloc then build unsaved documents over those rows. Expected values follow
 * from the seed, for example the Box factor of 30 and the date Day.
 */
using Shared.Data.Entities;
using Shared.Data.Enums;
using Shared.Data.Filters;
using Shared.DB.Interfaces;
using Shared.Events;
using Shared.Interfaces;

namespace Enterprise.Tests;

public class DocumentServiceTests
{
    /// <summary>
    /// Every expected code and number below is derived from this date, 2026-03-02, written as
    /// 260302.
    /// </summary>
    private static readonly DateTime Day = new(2026, 3, 2);

    /// <summary>The reference rows a document needs, and builders of documents over them.</summary>
    private sealed class Ref(TestHost h)
    {
        public IDocumentService Svc => h.Get<IDocumentService>();
        public DocumentType GR = null!, OP = null!;
        public Series S1 = null!, S2 = null!;
        public DocumentStatus Open = null!, Closed = null!;
        public Location Root = null!, W = null!;
        public UOM Box = null!;
        public Product Egg = null!, Tray = null!;
        public ProductPackaging Pack = null!;
        public LotType RawEgg = null!, Custom = null!;
        public EggProductionSystem Eps = null!;

        /// <summary>
        /// Saves through the generic repository and returns what AddAsync gives back, which is the
        /// entity whose Id the tests read.
        /// </summary>
        public async Task<T> Add<T>(T e) where T : BaseDbEntity => await h.Get<IBaseEntityRepository<T>>().AddAsync(e);
        public Task<List<T>> All<T>() where T : BaseDbEntity => h.Get<IBaseEntityRepository<T>>().GetAllAsync();

        /// <summary>
        /// Documents default to type GR, series S1, status Open and destination W. Tests overwrite
        /// single fields as needed.
        /// </summary>
        public Document Doc(DateTime date, params DocumentLine[] lines) => new()
        {
            DocumentType = GR, Series = S1, DocumentStatus = Open, Date = date, DestinationLocation = W, DocumentLines = [.. lines]
        };
        public DocumentLine Line(Product p, decimal qty, params DocumentLineAllocation[] a) => new()
        {
            Product = p, UOM = Box, Quantity = qty, DocumentLineAllocations = [.. a]
        };
        /// <summary>
        /// Every allocation goes to W. A lot or handling unit is attached only when passed in.
        /// </summary>
        public DocumentLineAllocation Alloc(Product p, decimal qty, Lot? lot = null, HandlingUnit? hu = null) => new()
        {
            Product = p, UOM = Box, Quantity = qty, Lot = lot, DestinationLocation = W, DestinationHandlingUnit = hu
        };
    }

    private static async Task<Ref> Arrange(TestHost h)
    {
        var r = new Ref(h);
        var pt = await r.Add(new Country { Name = "Portugal" });
        // Root is the only location with an address and a country. W has neither, but its parent
        // is Root.
        r.Root = await r.Add(new Location { Name = "Sede", Code = "R", Address = "Rua 1", City = "Leiria", PostalCode = "2400", CountryId = pt.Id });
        r.W = await r.Add(new Location { Name = "Armazém", Code = "W", ParentId = r.Root.Id });
        await r.Add(new Location { Id = Location.ProductionId, Name = "Produção", Code = "P" });
        r.GR = await r.Add(new DocumentType { Code = "GR", Description = "Guia" });
        r.OP = await r.Add(new DocumentType { Id = DocumentType.OPId, Code = "OP", Description = "Ordem" });
        r.S1 = await r.Add(new Series { Code = "S1" });
        r.S2 = await r.Add(new Series { Code = "S2" });
        r.Open = await r.Add(new DocumentStatus { Code = "OPEN" });
        r.Closed = await r.Add(new DocumentStatus { Code = "CLOSED" });
        await r.Add(new UOM { Id = UOM.BaseUnitId, Name = "Unidade", Abbreviation = "un", Factor = 1 });
        // Box has factor 30, so 2 boxes give a base quantity of 60.
        r.Box = await r.Add(new UOM { Name = "Caixa", Abbreviation = "cx", Factor = 30 });
        var lot = await r.Add(new StockTrackingType { Code = "lot" });
        var none = await r.Add(new StockTrackingType { Code = "none" });
        // Egg is tracked by lot, and Tray by the "none" tracking type.
        r.Egg = await r.Add(new Product { Name = "Ovo", Reference = "OV", StockTrackingTypeId = lot.Id });
        r.Tray = await r.Add(new Product { Name = "Tabuleiro", Reference = "TB", StockTrackingTypeId = none.Id });
        r.Pack = await r.Add(new ProductPackaging { ProductId = r.Egg.Id, GTIN = "1" });
        r.RawEgg = await r.Add(new LotType { Id = LotType.RawEggId, Code = "rawegg" });
        r.Custom = await r.Add(new LotType { Code = "custom" });
        await r.Add(new LotType { Id = LotType.FinishedProductId, Code = "finished" });
        r.Eps = await r.Add(new EggProductionSystem { Code = 1 });
        await r.Add(new EggProductionSystem { Code = 3 });
        return r;
    }

    [Fact]
    public async Task SaveDocumentAsync_SavesANewDocumentWithLinesAndAllocations()
    {
        using var h = new TestHost();
        var r = await Arrange(h);
        var saved = await r.Svc.SaveDocumentAsync(r.Doc(Day, r.Line(r.Tray, 2, r.Alloc(r.Tray, 2))));

        var doc = await r.Svc.FindByIdAsync(saved.Id!.Value, ["DocumentLines.DocumentLineAllocations"]);
        var line = Assert.Single(doc!.DocumentLines!);
        var alloc = Assert.Single(line.DocumentLineAllocations!);
        // Names and UOM data are copied onto the line: 2 boxes × 30 = BaseQuantity 60. The
        // allocation gets the same conversion.
        Assert.Equal(("Tabuleiro", "TB", "Caixa", "cx", 30m, 60m), (line.Description, line.ProductReference, line.UOMName, line.UOMAbbreviation, line.UOMFactor, line.BaseQuantity));
        Assert.Equal(("cx", 60m, r.W.Id), (alloc.UOMAbbreviation, alloc.BaseQuantity, alloc.DestinationLocationId));
        // The last event raised is a creation event for this document.
        Assert.Equal(saved.Id, Assert.IsType<EntityCreatedEvent<Document>>(h.Events.Last()).Entity!.Id);
    }

    [Fact]
    public async Task SaveDocumentAsync_ValidatesNumbersAndFillsRedundantFields()
    {
        using var h = new TestHost();
        var r = await Arrange(h);
        // A document without a DocumentType is rejected, and the message names the missing field.
        var invalid = await Assert.ThrowsAsync<Exception>(() => r.Svc.SaveDocumentAsync(new Document { Series = r.S1 }));
        Assert.Equal("Documento inválido: DocumentType", invalid.Message);

        var d = r.Doc(Day);
        d.OriginLocation = r.W;
        d.Supplier = await r.Add(new Supplier { Name = "Quinta" });
        d.Customer = await r.Add(new Customer { Name = "Loja" });
        d.Vehicle = await r.Add(new Vehicle { Model = "Iveco", LicensePlate = "AA-00-00" });
        d.Carrier = await r.Add(new Carrier { Name = "Transp", Gln = "560" });
        d.Driver = await r.Add(new Driver { Name = "Zé" });
        d.CreatedByEmployeeId = (await r.Add(new Employee { Name = "Ana" })).Id;
        var first = await r.Svc.SaveDocumentAsync(d);
        // The first GR document in S1 gets number 1 and barcode "GR.S1000001": type code, a dot,
        // series code, then the number padded to six digits.
        Assert.Equal((1, "GR.S1000001", "GR", "Guia", "S1"), (first.Number, first.Barcode, first.DocumentTypeCode, first.DocumentTypeDescription, first.SeriesCode));
        Assert.Equal(("Quinta", "Loja", "Iveco", "AA-00-00", "Transp", "560", "Zé", "Ana"),
            (first.SupplierName, first.CustomerName, first.VehicleModel, first.VehicleLicensePlate, first.CarrierName, first.CarrierGln, first.DriverName, first.CreatedByEmployeeName));
        var place = ("Armazém", "Rua 1", "Leiria", "2400", "Portugal");
        // The name is W's own, while the address, city, postal code and country come from Root,
        // W's parent.
        Assert.Equal(place, (first.OriginLocationName, first.OriginLocationAddress, first.OriginLocationCity, first.OriginLocationPostalCode, first.OriginLocationCountryName));
        Assert.Equal(place, (first.DestinationLocationName, first.DestinationLocationAddress, first.DestinationLocationCity, first.DestinationLocationPostalCode, first.DestinationLocationCountryName));
        first.UpdatedByEmployeeId = (await r.Add(new Employee { Name = "Rui" })).Id;
        // Saving again fills the name of the employee set as the last updater.
        Assert.Equal("Rui", (await r.Svc.SaveDocumentAsync(first)).UpdatedByEmployeeName);

        var other = r.Doc(Day.AddDays(-5));
        other.Series = r.S2;
        // Evaluated left to right. A GR/S1 document given only by ids gets number 2. An S2
        // document five days earlier still gets 1, because numbers and dates are kept per series.
        Assert.Equal((2, 1), ((await r.Svc.SaveDocumentAsync(new Document { DocumentTypeId = r.GR.Id, SeriesId = r.S1.Id, Date = Day })).Number, (await r.Svc.SaveDocumentAsync(other)).Number));
        // S1 already has documents dated Day, so a new S1 document dated the day before is
        // rejected.
        var early = await Assert.ThrowsAsync<Exception>(() => r.Svc.SaveDocumentAsync(r.Doc(Day.AddDays(-1))));
        Assert.StartsWith("Data do documento não pode ser anterior", early.Message);
    }

    [Fact]
    public async Task SaveDocumentAsync_MakesOrReusesLotsOfLotTrackedProducts()
    {
        using var h = new TestHost();
        var r = await Arrange(h);
        // Builds a new Lot instance on each call, so any reuse has to come from the service
        // matching the lot's data.
        Lot Raw() => new() { LotType = r.RawEgg, Series = r.S1, ProductId = r.Egg.Id, LayDate = Day, EggProducerCode = "1PT01" };
        var custom = new Lot { LotType = r.Custom, Series = r.S1, ProductId = r.Egg.Id };
        // The first document has Egg with a raw lot and a custom lot, and Tray with a raw lot. The
        // second document has Egg again with identical raw data.
        await r.Svc.SaveDocumentAsync(r.Doc(Day,
            r.Line(r.Egg, 2, r.Alloc(r.Egg, 1, Raw()), r.Alloc(r.Egg, 1, custom)),
            r.Line(r.Tray, 1, r.Alloc(r.Tray, 1, Raw()))));
        await r.Svc.SaveDocumentAsync(r.Doc(Day, r.Line(r.Egg, 1, r.Alloc(r.Egg, 1, Raw()))));

        var lots = await r.All<Lot>();
        // Only two lots are stored: one raw lot shared by both Egg raw allocations and one custom
        // lot. Tray is not lot-tracked, so no lot is made for it.
        Assert.Equal(2, lots.Count);
        var raw = Assert.Single(lots, l => l.LotTypeId == r.RawEgg.Id);
        // The raw code is series S1 + 260302 + producer code "1PT01". Best-before is lay date + 28
        // days. The system chosen is Eps with Code 1, not the seeded one with Code 3.
        Assert.Equal(("S12603021PT01", Day.AddDays(28), r.Eps.Id), (raw.Code, raw.BestBeforeDate, raw.EggProductionSystemId));
        // A custom lot gets S1 followed by 12 digits.
        Assert.Matches(@"^S1\d{12}$", Assert.Single(lots, l => l.LotTypeId == r.Custom.Id).Code);
        var allocs = await r.All<DocumentLineAllocation>();
        Assert.Equal(2, allocs.Count(a => a.LotId == raw.Id));
        Assert.Null(allocs.Single(a => a.ProductId == r.Tray.Id).LotId);
    }

    [Fact]
    public async Task SaveDocumentAsync_NumbersHandlingUnitsRecordsStatusChangesAndMatchesChildren()
    {
        using var h = new TestHost();
        var r = await Arrange(h);
        var pallet = new HandlingUnit();
        // pallet is shared by one allocation and the first packaging allocation, which makes three
        // distinct units. The second line has no allocations.
        var d = r.Doc(Day, r.Line(r.Tray, 2, r.Alloc(r.Tray, 1, hu: pallet), r.Alloc(r.Tray, 1, hu: new())), r.Line(r.Tray, 1));
        d.PackagingMaterialAllocations = [new() { Product = r.Tray, UOM = r.Box, Quantity = 3, DestinationHandlingUnit = pallet },
            new() { Product = r.Tray, UOM = r.Box, Quantity = 1, DestinationHandlingUnit = new() }];
        d.DocumentProductionBatches = [new() { ProductionBatch = await r.Add(new ProductionBatch()) }];
        var saved = await r.Svc.SaveDocumentAsync(d);
        var hus = (await r.All<HandlingUnit>()).OrderBy(u => u.Counter).ToList();
        // Identifiers are S1 + W + 260302 + a 4-digit counter. The pallet gets 0001 and the
        // packaging allocation's own unit gets 0003.
        Assert.Equal(["S1W2603020001", "S1W2603020002", "S1W2603020003"], hus.Select(u => u.HandlingUnitIdentifier));
        Assert.All(hus, u => Assert.Equal((Day, r.S1.Id, "S1", "W"), (u.Date, u.SeriesId, u.SeriesCode, u.LocationCode)));
        var pmas = (await r.All<PackagingMaterialAllocation>()).OrderBy(p => p.Quantity);
        // Packaging quantities 1 and 3 boxes become base quantities 30 and 90 on hus[2] and
        // hus[0].
        Assert.Equal([(hus[2].Id, 30m, "Caixa"), (hus[0].Id, 90m, "Caixa")], pmas.Select(p => (p.DestinationHandlingUnitId, p.BaseQuantity, p.UOMName)));
        Assert.Single(await r.All<DocumentProductionBatch>());

        string[] inc = ["DocumentLines.DocumentLineAllocations"];
        var doc = (await r.Svc.FindByIdAsync(saved.Id!.Value, inc))!;
        // Keeps only the 2-box line, raises it to 5, keeps its first allocation, adds one of 4,
        // drops the other line and closes the document. The reload included no packaging materials
        // or production batches.
        var kept = doc.DocumentLines!.Single(l => l.Quantity == 2);
        kept.Quantity = 5;
        kept.DocumentLineAllocations = [kept.DocumentLineAllocations![0], r.Alloc(r.Tray, 4)];
        doc.DocumentLines = [kept];
        doc.DocumentStatusId = r.Closed.Id;
        await r.Svc.SaveDocumentAsync(doc);
        Assert.IsType<EntityUpdatedEvent<Document>>(h.Events.Last());
        // Saves the reloaded document unchanged. The checks below show that this adds no status
        // change and keeps the single line.
        await r.Svc.SaveDocumentAsync((await r.Svc.FindByIdAsync(saved.Id.Value, inc))!);

        var line = Assert.Single(await h.Get<IDocumentLineRepository>().GetByDocumentIdAsync(saved.Id.Value));
        // Same line Id, and 5 × 30 gives BaseQuantity 150.
        Assert.Equal((kept.Id, 150m), (line.Id, line.BaseQuantity));
        var allocs = await h.Get<IDocumentLineAllocationRepository>().GetByDocumentLineIdAsync(line.Id!.Value);
        Assert.Equal([1m, 4m], allocs.Select(a => a.Quantity).Order());
        // No packaging allocation or production batch link is left after these saves.
        Assert.Empty(await r.All<PackagingMaterialAllocation>());
        Assert.Empty(await r.All<DocumentProductionBatch>());
        var changes = (await r.All<DocumentStatusChange>()).OrderBy(c => c.ChangedAt).Select(c => (c.OldDocumentStatusId, c.NewDocumentStatusId));
        // Creation records null→Open and closing records Open→Closed. The unchanged save adds
        // nothing.
        Assert.Equal(new (Guid?, Guid?)[] { (null, r.Open.Id), (r.Open.Id, r.Closed.Id) }, changes);
    }

    [Fact]
    public async Task SaveDocumentAsync_GivesAnOPDocumentItsFinishedProductLine()
    {
        using var h = new TestHost();
        var r = await Arrange(h);
        // Batch n has BatchCode "Bn" and lot sequence n. Every batch shares trade lot code "T1",
        // Eps, lay date and a 28-day best-before.
        Task<ProductionBatch> Batch(int n) => r.Add(new ProductionBatch
        {
            BatchCode = "B" + n, TradeLotCode = "T1", LotSequenceNumber = n, PackingCenterLocationId = r.W.Id,
            EggProductionSystemId = r.Eps.Id, EggProducerCode = "1PT01", LayDate = Day, BestBeforeDate = Day.AddDays(28)
        });
        var batch = await Batch(1);
        Document Op(int day = 0)
        {
            var d = r.Doc(Day.AddDays(day));
            (d.DocumentType, d.Product, d.ProductPackaging) = (r.OP, r.Egg, r.Pack);
            d.DocumentProductionBatches = [new() { ProductionBatch = batch, Quantity = 10 }];
            return d;
        }
        string[] inc = ["DocumentLines.DocumentLineAllocations.Lot", "DocumentProductionBatches"];
        var id = (await r.Svc.SaveDocumentAsync(Op())).Id!.Value;
        var doc = (await r.Svc.FindByIdAsync(id, inc))!;
        var line = Assert.Single(doc.DocumentLines!);
        var alloc = Assert.Single(line.DocumentLineAllocations!);
        // The service adds one FinishedProduct line for Egg. Its base quantity equals the
        // quantity, 10, so the Box factor of 30 does not apply.
        Assert.Equal((DocumentLineType.FinishedProduct, r.Egg.Id, r.Pack.Id, 10m, 10m), (line.DocumentLineType, line.ProductId, line.ProductPackagingId, line.Quantity, line.BaseQuantity));
        // The allocation runs from the fixed production location to the document's destination W
        // and points at its batch.
        Assert.Equal((10m, 10m, Location.ProductionId, r.W.Id, batch.Id), (alloc.Quantity, alloc.BaseQuantity, alloc.OriginLocationId, alloc.DestinationLocationId, alloc.ProductionBatchId));
        var tradeLot = Assert.Single(await r.All<TradeLot>());
        // The lot takes the batch code, the finished-product lot type, the batch's sequence number
        // and the document date. One trade lot coded "T1" is created and linked.
        Assert.Equal(("B1", LotType.FinishedProductId, 1, Day, tradeLot.Id, "T1"),
            (alloc.Lot!.Code, alloc.Lot.LotTypeId, alloc.Lot.SequenceNumber, alloc.Lot.ProductionDate, alloc.Lot.TradeLotId, tradeLot.Code));

        // saved again with a second batch of 2: each allocation holds its batch's quantity, the line their sum
        doc.DocumentProductionBatches!.Add(new() { ProductionBatchId = (await Batch(2)).Id, Quantity = 2 });
        await r.Svc.SaveDocumentAsync(doc);
        line = Assert.Single((await r.Svc.FindByIdAsync(id, inc))!.DocumentLines!);
        Assert.Equal(12m, line.Quantity);
        // Ordered by lot code, B1 holds 10 and B2 holds 2, making 12 on the line.
        Assert.Equal([10m, 2m], line.DocumentLineAllocations!.OrderBy(a => a.Lot!.Code).Select(a => a.Quantity));

        // Another OP on the same day from the same batch reuses the first lot. The one a day
        // later, Op(1), makes a third lot, and all three share the single trade lot.
        var second = (await r.Svc.SaveDocumentAsync(Op())).Id!.Value;
        var reused = (await r.Svc.FindByIdAsync(second, inc))!.DocumentLines!.Single().DocumentLineAllocations!.Single();
        Assert.Equal(alloc.LotId, reused.LotId);
        await r.Svc.SaveDocumentAsync(Op(1));
        var lots = await r.All<Lot>();
        Assert.Equal(3, lots.Count);
        Assert.All(lots, l => Assert.Equal(tradeLot.Id, l.TradeLotId));
        Assert.Single(await r.All<TradeLot>());

        var incomplete = Op(1);
        incomplete.DocumentProductionBatches = [new() { ProductionBatch = await r.Add(new ProductionBatch()) }];
        // A batch with none of its fields set produces no line at all.
        Assert.Empty((await r.Svc.FindByIdAsync((await r.Svc.SaveDocumentAsync(incomplete)).Id!.Value, inc))!.DocumentLines!);
    }

    [Fact]
    public async Task Queries_FindCountPageAndMoveWithinTypeAndSeries()
    {
        using var h = new TestHost();
        var r = await Arrange(h);
        // a, b and c are GR/S1 dated Day, Day+1 and Day+2. c's line comes from a's line and c goes
        // to Root. d is GR/S2, and x is of its own type X with no destination.
        var a = await r.Svc.SaveDocumentAsync(r.Doc(Day, r.Line(r.Tray, 1)));
        var aLine = Assert.Single(await h.Get<IDocumentLineRepository>().GetByDocumentIdAsync(a.Id!.Value));
        var b = await r.Svc.SaveDocumentAsync(r.Doc(Day.AddDays(1)));
        var cDoc = r.Doc(Day.AddDays(2), r.Line(r.Tray, 1));
        cDoc.DocumentLines![0].OriginDocumentLine = aLine;
        cDoc.DestinationLocation = r.Root;
        var c = await r.Svc.SaveDocumentAsync(cDoc);
        var dDoc = r.Doc(Day);
        dDoc.Series = r.S2;
        var d = await r.Svc.SaveDocumentAsync(dDoc);
        var xDoc = r.Doc(Day.AddDays(3));
        (xDoc.DocumentType, xDoc.DestinationLocation) = (await r.Add(new DocumentType { Code = "X" }), null);
        // Type X has its own counter, so x is numbered 1.
        Assert.Equal(1, (await r.Svc.SaveDocumentAsync(xDoc)).Number);
        Guid gr = r.GR.Id!.Value, s1 = r.S1.Id!.Value;

        // GR/S1 has a, b and c, so the next number is 4. S2 has only d, so its next number is 2.
        Assert.Equal((4, 2), (await r.Svc.GetNextNumber(gr, s1), await r.Svc.GetNextNumber(gr, r.S2.Id!.Value)));
        var page = await r.Svc.GetPaginatedOfTypeAndSeriesAsync(gr, s1, 9, 2);
        // Page 9 of size 2 over 3 items is clamped to the last page, 2, which holds only c.
        Assert.Equal((2, 2, 3, c.Id), (page.CurrentPage, page.TotalPages, page.TotalItems, Assert.Single(page.Items).Id));
        // The barcode search narrows the result to b alone.
        page = await r.Svc.GetPaginatedOfTypeAndSeriesAsync(gr, s1, 1, 2, b.Barcode);
        Assert.Equal((1, b.Id), (page.TotalItems, Assert.Single(page.Items).Id));
        Assert.Equal(Day.AddDays(2), await r.Svc.GetLastDateAsync(gr, s1));

        // With a series only, d is the latest in S2. With S1 and Root, the match is c, the only S1
        // document bound for Root.
        Assert.Equal(d.UpdatedAt, await r.Svc.GetLastUpdatedAtAsync(r.S2.Id));
        Assert.Equal(c.UpdatedAt, await r.Svc.GetLastUpdatedAtAsync(s1, r.Root.Id));
        // Only b is after a's UpdatedAt in S1 with destination W. a itself is left out, and c goes
        // to Root.
        Assert.Equal([b.Id], (await r.Svc.GetUpdatedSinceAsync(a.UpdatedAt, s1, r.W.Id)).Select(x => x.Id));
        Assert.Equal(b.Id, (await r.Svc.FindByBarcodeAsync("GR.S1000002"))!.Id);
        // c's line names a's line as its origin, so a leads to c. Nothing refers to b.
        Assert.Equal(c.Id, (await r.Svc.FindByRelatedDocumentIdAsync(a.Id.Value))!.Id);
        Assert.Null(await r.Svc.FindByRelatedDocumentIdAsync(b.Id!.Value));

        // Moving by number within GR/S1 skips d (series S2) and x (type X): first a, last c, b
        // between them, and nothing before a.
        Assert.Equal((a.Id, c.Id), ((await r.Svc.GetFirstAsync(gr, s1))!.Id, (await r.Svc.GetLastAsync(gr, s1))!.Id));
        Assert.Equal((b.Id, b.Id), ((await r.Svc.GetNextAsync(gr, s1, a.Id.Value))!.Id, (await r.Svc.GetPreviousAsync(gr, s1, c.Id!.Value))!.Id));
        Assert.Null(await r.Svc.GetPreviousAsync(gr, s1, a.Id.Value));
        Assert.Equal(3, await r.Svc.GetCountAsync(new DocumentFilter { SeriesId = s1, DocumentTypeId = gr }));
        Assert.Equal([d.Id], (await r.Svc.GetAllAsync(filter: new DocumentFilter { DocumentTypeId = gr, SeriesId = r.S2.Id })).Select(x => x.Id));
        // c's related list is its origin a followed by c itself.
        Assert.Equal([a.Id, c.Id], (await r.Svc.GetDocumentWithRelatedList(c.Id.Value, ["DocumentLines"])).Select(x => x.Id));
        // The status is set by its code and is persisted.
        Assert.Equal(r.Closed.Id, (await r.Svc.SetDocumentStatusAsync(a.Id.Value, "CLOSED")).DocumentStatusId);
        Assert.Equal(r.Closed.Id, (await r.Svc.FindByIdAsync(a.Id.Value))!.DocumentStatusId);
    }

    [Fact]
    public async Task SyncAsync_AddsUnknownDocumentsWithTheirIdsAndTakesOnlyNewerOnes()
    {
        using var h = new TestHost();
        var r = await Arrange(h);
        Guid id = Guid.NewGuid(), lineId = Guid.NewGuid(), allocId = Guid.NewGuid();
        // Every call sends the same document, line and allocation ids, so each sync after the
        // first targets the stored row.
        Document Sent(string barcode, DateTime updatedAt) => new()
        {
            Id = id, DocumentTypeId = r.GR.Id, SeriesId = r.S1.Id, Date = Day, Barcode = barcode, UpdatedAt = updatedAt,
            DocumentLines = [new() { Id = lineId, ProductId = r.Tray.Id, UOMId = r.Box.Id, Quantity = 1,
                DocumentLineAllocations = [new() { Id = allocId, ProductId = r.Tray.Id, UOMId = r.Box.Id, Quantity = 1 }] }]
        };
        await r.Svc.SyncManyAsync([Sent("first", Day)]);
        var alloc = Assert.Single(await r.All<DocumentLineAllocation>());
        // Unknown documents are stored with the sender's ids, and the allocation is linked to both
        // its line and its document.
        Assert.Equal((allocId, lineId, id), (alloc.Id, alloc.DocumentLineId, alloc.DocumentId));

        await r.Svc.SyncAsync(Sent("newer", DateTime.UtcNow.AddHours(1)));
        // An older UpdatedAt is ignored: the call returns the stored "newer" version, and the
        // stored version stays unchanged.
        Assert.Equal("newer", (await r.Svc.SyncAsync(Sent("older", Day))).Barcode);
        Assert.Equal("newer", (await r.Svc.FindByIdAsync(id))!.Barcode);
    }
}
