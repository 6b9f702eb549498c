/*
 * Exercises the production run service on a small plant: a grader, a started run with one batch,
 * one packed product tied to a production order, and egg and box stock in warehouse W. Plant saves
 * the reference rows and receipts at once, but Build lets a test change the run before its first
 * save, so each error case can alter a single part. Tests then save runs with their child lists,
 * look up unfinished runs, and increment a product by grader and GTIN. Each increment is expected
 * to post eggs, materials and the finished quantity to the order.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Data.Enums;
using Shared.Events;
using Shared.Interfaces;

namespace Enterprise.Tests;

public class ProductionRunTests
{
    /// <summary>
    /// Assigns a new Id only where the entity has none yet.
    /// </summary>
    private static T N<T>(T e) where T : BaseDbEntity { e.Id ??= Guid.NewGuid(); return e; }

    /// <summary>
    /// A grader (track 2 = lanes 3, 4) and a started run on it: one complete batch, a 6-egg pack of GTIN "G" on lane 3
    /// (two of its box a unit, its BOM's label one an egg) with its production order, an accumulator supply from a pavilion
    /// and a manual one of lot E1. Warehouse W holds 100 eggs of E1 and of the older E2 in H1, 50 boxes of a newer lot in H3
    /// and of an older in H2.
    /// </summary>
    private sealed class Plant : IDisposable
    {
        public readonly TestHost Host = new();
        /// <summary>
        /// Pav and Pav2 are known only by producer code; accumulator supplies take their eggs from
        /// them.
        /// </summary>
        public readonly Location W = N(new Location { Name = "W" }), D = N(new Location { Name = "D" }), Pav = N(new Location { EggProducerCode = "2PT01" }),
            Pav2 = N(new Location { EggProducerCode = "2PT02" });
        /// <summary>
        /// Grader2 has no lane mappings and only carries the extra runs of the unfinished-run test.
        /// </summary>
        public readonly EggGrader Grader = N(new EggGrader { TrackGroupLaneMappings = "1:1,2;2:3,4" }), Grader2 = N(new EggGrader());
        public readonly ProductionRunStatus Started = N(new ProductionRunStatus { Code = "started" }), Finished = N(new ProductionRunStatus { Code = "finished" });
        public readonly ProductionRunSupplyStatus Active = N(new ProductionRunSupplyStatus { Code = "active" }), Idle = N(new ProductionRunSupplyStatus { Code = "idle" });
        public readonly HandlingUnit H1 = N(new HandlingUnit()), H2 = N(new HandlingUnit()), H3 = N(new HandlingUnit());
        public readonly Product Egg, Box, Label;
        public readonly Lot EggLot;
        public readonly Document Order;
        public readonly ProductionBatch Batch;
        public ProductionRun Run;

        /// <summary>
        /// Private, so tests go through Build, which saves the run.
        /// </summary>
        private Plant()
        {
            var unit = new UOM { Id = UOM.BaseUnitId, Factor = 1, IsSystemBaseUnit = true };
            StockTrackingType byLot = N(new StockTrackingType { Code = "lot" }), none = N(new StockTrackingType { Code = "none" });
            var material = N(new ProductType { Code = "packingmaterial" });
            var eps = N(new EggProductionSystem { Code = 2 });
            Egg = N(new Product
            {
                Name = "egg", ActivityStatus = new() { Id = ActivityStatus.ActiveId }, ProductType = new() { Id = ProductType.RawEggId, Code = "rawegg" },
                EggProductionSystem = eps, EggGrade = new() { Id = EggGrade.AId }, StockTrackingType = byLot, UOM = unit
            });
            Box = N(new Product { Name = "box", ProductType = material, StockTrackingType = byLot, UOM = unit });
            Label = N(new Product { Name = "label", ProductType = material, StockTrackingType = none, UOM = unit });
            var pack = N(new Product { Name = "pack", StockTrackingType = none, UOM = unit });
            var packaging = N(new ProductPackaging { Product = pack, GTIN = "G", Quantity = 6, ProductPackagingLines = [N(new ProductPackagingLine { Product = Box, Quantity = 2 })] });
            var bom = N(new BOM { FreshEggQuantity = 1, Lines = [N(new BOMLine { Product = Label, ProductQuantity = 1 })] });
            LotType rawEgg = new() { Id = LotType.RawEggId, Code = "rawegg" };
            EggLot = N(new Lot { Product = Egg, Code = "E1", LayDate = DateTime.Today.AddDays(-2), LotType = rawEgg });
            var series = N(new Series { Code = "S" });
            // The order's single Origin line is the one an increment fills with egg allocations;
            // the error cases check that it stays the only line.
            Order = N(new Document
            {
                DocumentType = new() { Id = DocumentType.OPId, Code = "OP" }, Series = series, OriginLocation = W, DestinationLocation = D,
                Product = pack, ProductPackaging = packaging, QuantityPlanned = 10, Date = DateTime.Today,
                DocumentLines = [N(new DocumentLine { DocumentLineType = DocumentLineType.Origin, Product = Egg, UOM = unit })]
            });
            var ctx = Host.Get<AppDbContext>();
            ctx.AddRange(Order, bom, Grader, Grader2, Started, Finished, Active, Idle, Pav, Pav2,
                new LotType { Id = LotType.FinishedProductId, Code = "finished" }, new Location { Id = Location.ProductionId },
                Receipt(Egg, N(new Lot { Product = Egg, Code = "E2", LayDate = DateTime.Today.AddDays(-3), LotType = rawEgg }), H1, 100),
                Receipt(Egg, EggLot, H1, 100), Receipt(Box, BoxLot(-9), H2, 50), Receipt(Box, BoxLot(-1), H3, 50));
            ctx.SaveChanges();
            // Clearing the tracker makes service calls load these rows from the database. Batch
            // and Run are built after this and are not saved here.
            ctx.ChangeTracker.Clear();
            // The error cases blank TradeLotCode to get the incomplete-batch error, so a valid
            // batch needs it filled.
            Batch = new ProductionBatch
            {
                BatchCode = "B1", TradeLotCode = "T1", LotSequenceNumber = 1, PackingCenterLocation = D, EggProductionSystem = eps,
                EggProducerCode = "2PT01", LayDate = DateTime.Today, BestBeforeDate = DateTime.Today.AddDays(28), Series = series
            };
            // The first supply sets no infeed type and is handled as the accumulator: clearing its
            // Pavillion raises the accumulator error.
            Run = new ProductionRun
            {
                EggGrader = Grader, ProductionRunStatus = Started, OriginLocation = W, DestinationLocation = D,
                ProductionBatches = [Batch],
                ProductionRunProducts = [new() { Product = pack, ProductPackaging = packaging, BOM = bom, ProductionOrderDocument = Order, Lanes = [3] }],
                ProductionRunSupplies =
                [
                    new() { ProductionRunSupplyStatus = Active, Zones = ["2"], Pavillion = Pav, EggProductionSystem = eps },
                    new() { ProductionRunSupplyStatus = Active, Zones = ["2"], InfeedTypeCode = InfeedTypeCode.Manual, Lot = EggLot }
                ]
            };
        }

        /// <summary>
        /// The code is "B" followed by the day offset, so BoxLot(-9) gives lot B-9, produced nine
        /// days ago.
        /// </summary>
        private Lot BoxLot(int day) => N(new Lot { Product = Box, Code = "B" + day, ProductionDate = DateTime.Today.AddDays(day) });

        /// <summary>
        /// Each receipt gets its own document dated yesterday, with a destination and no origin, so
        /// it only adds stock to W.
        /// </summary>
        private DocumentLineAllocation Receipt(Product product, Lot? lot, HandlingUnit hu, decimal quantity)
        {
            var document = N(new Document { Date = DateTime.Today.AddDays(-1) });
            return N(new DocumentLineAllocation
            {
                Document = document, DocumentLine = N(new DocumentLine { Document = document }), Product = product, Lot = lot,
                DestinationLocation = W, DestinationHandlingUnit = hu, BaseQuantity = quantity
            });
        }

        /// <summary>
        /// The test's change is applied to the in-memory run before its first save. Run is then
        /// replaced by the saved instance so Run.Id is set.
        /// </summary>
        public static async Task<Plant> Build(Action<Plant, ProductionRun>? change = null)
        {
            var plant = new Plant();
            change?.Invoke(plant, plant.Run);
            plant.Run = await plant.Runs.SaveAsync(plant.Run);
            return plant;
        }

        public IProductionRunService Runs => Host.Get<IProductionRunService>();

        /// <summary>
        /// The run is found through the grader, not by run Id; one call counts one unit of the
        /// packaging with this GTIN.
        /// </summary>
        public Task<ProductionRun> Increment(string gtin = "G") => Runs.IncrementProductionRunProductQuantityByEggGraderIdAsync(Grader.Id!.Value, gtin);

        public async Task<Document> OrderAsync() => (await Host.Get<IDocumentService>().FindByIdAsync(Order.Id!.Value,
            ["DocumentProductionBatches", "DocumentLines.DocumentLineAllocations.Lot"]))!;

        /// <summary>
        /// Fails unless the run has exactly one product, then returns that product's quantity.
        /// </summary>
        public async Task<decimal> RunProductQuantity() =>
            Assert.Single((await Runs.FindByIdAsync(Run.Id!.Value, ["ProductionRunProducts"]))!.ProductionRunProducts!).Quantity;

        public void Dispose() => Host.Dispose();
    }

    [Fact]
    public async Task SaveAsync_ValidatesAndMatchesChildren()
    {
        using var p = await Plant.Build();
        // Build's first save of a run must raise a created event.
        Assert.IsType<EntityCreatedEvent<ProductionRun>>(p.Host.Events[^1]);
        // A run with neither a grader nor a status reports the grader, and one with only a grader
        // reports the status.
        var invalid = await Assert.ThrowsAsync<Exception>(() => p.Runs.SaveAsync(new ProductionRun { ProductionRunStatus = p.Started }));
        Assert.Equal("Ciclo produção inválido: EggGrader", invalid.Message);
        invalid = await Assert.ThrowsAsync<Exception>(() => p.Runs.SaveAsync(new ProductionRun { EggGraderId = p.Grader.Id }));
        Assert.Equal("Ciclo produção inválido: ProductionRunStatus", invalid.Message);

        string[] children = ["ProductionBatches", "ProductionRunProducts", "ProductionRunSupplies"];
        var run = (await p.Runs.FindByIdAsync(p.Run.Id!.Value, children))!;
        run.ProductionBatches!.Add(new ProductionBatch { BatchCode = "B2" });
        run.ProductionRunProducts![0].Quantity = 5;
        var removed = run.ProductionRunSupplies![0];
        run.ProductionRunSupplies.RemoveAt(0);
        // Saved with an added batch, a changed quantity and a removed supply; the stored child
        // lists must follow all three changes.
        await p.Runs.SaveAsync(run);

        Assert.IsType<EntityUpdatedEvent<ProductionRun>>(p.Host.Events[^1]);
        // Still one run: saving the loaded instance updates it rather than adding another.
        Assert.Single(await p.Runs.GetAllAsync());
        run = (await p.Runs.FindByIdAsync(p.Run.Id!.Value, children))!;
        Assert.Equal(["B1", "B2"], run.ProductionBatches!.Select(b => b.BatchCode).Order());
        Assert.Equal(5, await p.RunProductQuantity());
        // A supply dropped from the list is deleted from the run.
        Assert.DoesNotContain(removed.Id, run.ProductionRunSupplies!.Select(s => s.Id));

        run.ProductionBatches!.RemoveAll(b => b.BatchCode == "B1");
        // With B1 removed, the only batch left is B2, renamed here; the result must be that one
        // row, not B2 next to a new B3.
        run.ProductionBatches[0].BatchCode = "B3";
        // The product list is replaced whole, so only this new product may remain.
        run.ProductionRunProducts = [new() { Lanes = [1] }];
        run.ProductionRunSupplies![0].Zones = ["5"];
        run.ProductionRunSupplies.Add(new() { Zones = ["6"] });
        await p.Runs.SaveAsync(run);
        run = (await p.Runs.FindByIdAsync(p.Run.Id!.Value, children))!;
        Assert.Equal("B3", Assert.Single(run.ProductionBatches!).BatchCode);
        Assert.Equal([1], Assert.Single(run.ProductionRunProducts!).Lanes);
        // The remaining supply is updated to zone 5 and the new one is added with zone 6.
        Assert.Equal(["5", "6"], run.ProductionRunSupplies!.Select(s => s.Zones.Single()).Order());
    }

    [Fact]
    public async Task UnfinishedRuns_AreThoseNotFinished()
    {
        using var p = await Plant.Build();
        // Both extra runs are on Grader2, so each grader has exactly one unfinished run.
        await p.Runs.SaveAsync(new ProductionRun { EggGraderId = p.Grader2.Id, ProductionRunStatusId = p.Finished.Id });
        var other = await p.Runs.SaveAsync(new ProductionRun { EggGraderId = p.Grader2.Id, ProductionRunStatusId = p.Started.Id });

        Assert.Equal((p.Run.Id, other.Id), ((await p.Runs.FindUnfinishedByEggGraderIdAsync(p.Grader.Id!.Value))!.Id,
            (await p.Runs.FindUnfinishedByEggGraderIdAsync(p.Grader2.Id!.Value))!.Id));
        // Only the finished run is left out.
        Assert.Equal(new[] { p.Run.Id, other.Id }.Order(), (await p.Runs.GetUnfinishedAsync()).Select(r => r.Id).Order());
    }

    [Fact]
    public async Task Increment_CountsTheUnit_AndSumsItsAllocations()
    {
        // neither the accumulator's lot nor an idle supply's is replenished, nor one on a track (1) the product's lane doesn't reach
        using var p = await Plant.Build((p, r) =>
        {
            r.ProductionRunSupplies![0].Lot = p.EggLot;
            r.ProductionRunSupplies.Add(new() { ProductionRunSupplyStatus = p.Active, Zones = ["2"], Pavillion = p.Pav2, EggProductionSystem = r.ProductionRunSupplies[0].EggProductionSystem });
            r.ProductionRunSupplies.Add(new() { ProductionRunSupplyStatus = p.Idle, Zones = ["2"], InfeedTypeCode = InfeedTypeCode.Manual, Lot = p.EggLot });
            r.ProductionRunSupplies.Add(new() { ProductionRunSupplyStatus = p.Active, Zones = ["1"], InfeedTypeCode = InfeedTypeCode.Manual, Lot = p.EggLot });
        });
        await p.Increment();
        await p.Increment();

        Assert.Equal(2, await p.RunProductQuantity());
        var order = await p.OrderAsync();
        // Both units are booked to the order and to the current batch B1.
        Assert.Equal(2, order.QuantityProduced);
        Assert.Equal((p.Batch.Id, 2m), (order.DocumentProductionBatches!.Single().ProductionBatchId, order.DocumentProductionBatches![0].Quantity));
        var lines = order.DocumentLines!.ToLookup(l => l.DocumentLineType);
        // 6 eggs a unit, a third from each accumulator (a hatchery lot of today from its pavilion), a third from lot E1 in W.
        Assert.Equal(2, lines[DocumentLineType.FinishedProduct].Single().Quantity);
        var origin = lines[DocumentLineType.Origin].Single();
        // 2 units of 6 eggs make 12.
        Assert.Equal(12, origin.Quantity);
        // Expected accumulator lot codes are series S, today's date as yyMMdd, then the pavilion's
        // producer code. So hatchery + 1 is the lot from Pav (2PT01) and hatchery + 2 the lot from
        // Pav2.
        var hatchery = "S" + DateTime.Today.ToString("yyMMdd") + "2PT0";
        // The 12 eggs are split evenly, 4 each, over the three supplies that count. The manual
        // supply names lot E1, so the older E2 in the same handling unit is not taken.
        Assert.Equal([("E1", p.W.Id, p.H1.Id, 4m), (hatchery + 1, p.Pav.Id, null, 4m), (hatchery + 2, p.Pav2.Id, null, 4m)],
            origin.DocumentLineAllocations!.Select(a => (a.Lot!.Code, a.OriginLocationId, a.OriginHandlingUnitId, a.Quantity)).OrderBy(a => a.Code));
        // Two boxes a unit from H2 (its oldest lot); the label (one an egg) with no stock, from no handling unit.
        Assert.Equal([(p.Box.Id, 4m, p.H2.Id), (p.Label.Id, 12m, null)], lines[DocumentLineType.Supply]
            .Select(l => (l.ProductId, l.Quantity, l.DocumentLineAllocations!.Single().OriginHandlingUnitId)).OrderBy(l => l.Quantity));
        // W started with 200 eggs and 100 boxes. Only the manual supply's 4 eggs and the 4 boxes
        // leave it, giving 196 and 96.
        var stock = await p.Host.Get<IInventoryService>().GetCurrentStockForProductsAsync([p.Egg.Id!.Value, p.Box.Id!.Value], new() { LocationId = p.W.Id });
        Assert.Equal([196m, 96m], stock.Values);
        // The 2 finished units are put into the order's destination D.
        var packed = await p.Host.Get<IInventoryService>().GetCurrentStockForProductsAsync([p.Order.ProductId!.Value], new() { LocationId = p.D.Id });
        Assert.Equal([2m], packed.Values);
    }

    [Fact]
    public async Task Increment_ErrorPaths_ThrowAndSaveNothing()
    {
        (Action<Plant, ProductionRun>? Change, string Gtin, string Message)[] cases =
        [
            ((p, r) => r.ProductionRunStatus = p.Finished, "G", "ProductionRun not found."),
            ((p, r) => r.ProductionBatches = [], "G", "Current ProductionBatch not found."),
            ((p, r) => r.ProductionBatches![0].TradeLotCode = "", "G", "Current ProductionBatch is incomplete."),
            (null, "X", "Production run product not found."),
            ((p, r) => r.ProductionRunProducts![0].ProductionOrderDocument = null, "G", "Production order not found."),
            ((p, r) => r.ProductionRunProducts![0].Lanes = [9], "G", "EggGrader does not have any TrackGroupLaneMappings defined."),
            ((p, r) => r.ProductionRunSupplies![0].Pavillion = null, "G", "Pavillion is required for Accumulator infeed type."),
            ((p, r) => r.OriginLocation = p.D, "G", "Sem abastecimento")
        ];
        // Each case builds a fresh plant, so a failed increment leaves nothing behind for the next
        // case.
        foreach (var (change, gtin, message) in cases)
        {
            using var p = await Plant.Build(change);
            // Lane 9 lies on no track in the grader's mappings. Origin D holds no stock, so no
            // supply has anything to draw.
            Assert.Equal(message, (await Assert.ThrowsAnyAsync<Exception>(() => p.Increment(gtin))).Message);
            var order = await p.OrderAsync();
            // Nothing from the failed increment is kept: no produced quantity, no batch link, and
            // the run product's count stays 0.
            Assert.Equal((0m, 0, 0m), (order.QuantityProduced, order.DocumentProductionBatches!.Count, await p.RunProductQuantity()));
            Assert.Empty(Assert.Single(order.DocumentLines!).DocumentLineAllocations!);
            // Setup made four lots (E1, E2 and the two box lots), so no accumulator lot was
            // created.
            Assert.Equal(4, p.Host.Get<AppDbContext>().Lots.Count());
        }
    }
}
