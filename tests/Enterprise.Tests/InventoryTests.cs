/*
 * Checks the inventory queries against fixed stock movements. Each movement is stored as one
 * document line allocation, from an optional origin location and handling unit to an optional
 * destination. Each test builds a fresh TestHost and Stock, then resolves the service under test
 * from that host. A movement counts in at its destination and out at its origin, and a deleted
 * document or deleted line counts for nothing.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.Interfaces;

namespace Enterprise.Tests;

public class InventoryTests
{
    /// <summary>
    /// Gives the entity a fresh Id before it is saved, so fixtures can link to each other and
    /// expected rows can be built from Ids up front.
    /// </summary>
    private static T New<T>(T e) where T : BaseDbEntity { e.Id = Guid.NewGuid(); return e; }

    private static readonly ProductType TypeP = New(new ProductType { Code = "p" }), TypeQ = New(new ProductType { Code = "q" });

    /// <summary>
    /// P (lot L, packaging K): 10 into A/h1, then 4 from A/h1 to B. Q: 5 into A/h2, then all 5 from A/h2 to B/h3.
    /// A deleted document brings 100 of P into A/h1, and a live one's removed line 50 of P into B/h4.
    /// </summary>
    private sealed class Stock
    {
        public readonly Location A = New(new Location { Name = "A" }), B = New(new Location { Name = "B" });
        public readonly Product P = New(new Product { Name = "P", ProductType = TypeP }), Q = New(new Product { Name = "Q", ProductType = TypeQ });
        public readonly HandlingUnit H1 = New(new HandlingUnit()), H2 = New(new HandlingUnit()), H3 = New(new HandlingUnit()), H4 = New(new HandlingUnit());
        public readonly Lot L = New(new Lot { Code = "L" });
        public readonly ProductPackaging K = New(new ProductPackaging { GTIN = "K" });

        public Stock(TestHost host)
        {
            var ctx = host.Get<AppDbContext>();
            Add(ctx, 1, false, (P, 10, null, null, A, H1));
            Add(ctx, 1, false, (Q, 5, null, null, A, H2));
            Add(ctx, 2, false, (P, 4, A, H1, B, null));
            Add(ctx, 3, false, (Q, 5, A, H2, B, H3));
            Add(ctx, 4, true, (P, 100, null, null, A, H1));
            Add(ctx, 5, false, (P, 50, null, null, B, H4), lineDeleted: true);
            // All six movements go in one SaveChanges call. Clearing the tracker makes the service
            // read rows back from the database instead of reusing these instances.
            ctx.SaveChanges();
            ctx.ChangeTracker.Clear();
        }

        /// <summary>
        /// Each call makes its own document, dated the given day of January 2026, and its own line.
        /// Only P gets lot L and packaging K, so Q's rows carry no lot or packaging.
        /// </summary>
        private void Add(AppDbContext ctx, int day, bool deleted, (Product p, decimal q, Location? from, HandlingUnit? fromHu, Location? to, HandlingUnit? toHu) m, bool lineDeleted = false)
        {
            var isP = m.p == P;
            var document = New(new Document { Date = new DateTime(2026, 1, day), IsDeleted = deleted });
            ctx.Add(new DocumentLineAllocation
            {
                Id = Guid.NewGuid(), Document = document, DocumentLine = New(new DocumentLine { Document = document, IsDeleted = lineDeleted }),
                Product = m.p, BaseQuantity = m.q, Lot = isP ? L : null, ProductPackaging = isP ? K : null,
                OriginLocation = m.from, OriginHandlingUnit = m.fromHu, DestinationLocation = m.to, DestinationHandlingUnit = m.toHu
            });
        }
    }

    [Fact]
    public async Task StockLevels_AreWhatTheDocumentsMoved()
    {
        using var host = new TestHost();
        var s = new Stock(host);
        var inventory = host.Get<IInventoryService>();

        var raw = await inventory.GetRawStockLevelsAsync();
        // P in A/h1 nets 10 - 4 = 6, and its 4 reach B with no handling unit. Q in A/h2 nets 5 - 5
        // = 0 but still has a row. The deleted document's 100 and the deleted line's 50 are
        // absent. Ordering both sides by ToString compares them as sets.
        Assert.Equal(
            new[] { (s.P.Id, s.L.Id, s.H1.Id, s.A.Id, 6m), (s.P.Id, s.L.Id, null, s.B.Id, 4m), (s.Q.Id, null, s.H2.Id, s.A.Id, 0m), (s.Q.Id, null, s.H3.Id, s.B.Id, 5m) }.OrderBy(x => x.ToString()),
            raw.Select(r => ((Guid?)r.ProductId, r.LotId, r.HandlingUnitId, (Guid?)r.LocationId, r.Quantity)).OrderBy(x => x.ToString()));

        // Filtering by A gives only P: Q's zero row in A, which the raw levels keep, is left out
        // here.
        var inA = Assert.Single(await inventory.GetStockLevelsAsync(new InventoryFilter { LocationId = s.A.Id }));
        Assert.Equal(("P", "L", s.H1.Id, "A", 6m), (inA.Product.Name, inA.Lot!.Code, inA.HandlingUnit!.Id, inA.Location.Name, inA.Available));
        var ofQ = Assert.Single(await inventory.GetStockLevelsAsync(new InventoryFilter { ProductId = s.Q.Id }));
        Assert.Equal((s.H3.Id, "B", 5m), (ofQ.HandlingUnit!.Id, ofQ.Location.Name, ofQ.Available));
    }

    [Fact]
    public async Task HandlingUnitsInLocation_HoldStock_OfTheType()
    {
        using var host = new TestHost();
        var s = new Stock(host);
        var inventory = host.Get<IInventoryService>();

        // H2 was emptied by the move to H3, so only H1 holds stock in A.
        Assert.Equal([s.H1.Id], (await inventory.GetHandlingUnitsInLocationAsync(s.A.Id!.Value)).Select(h => h.Id));
        Assert.Equal([s.H3.Id], (await inventory.GetHandlingUnitsInLocationAsync(s.B.Id!.Value, TypeQ.Id)).Select(h => h.Id));
        // In B, P sits only outside any handling unit and in H4, whose line is deleted, so no
        // handling unit of type P is found.
        Assert.Empty(await inventory.GetHandlingUnitsInLocationAsync(s.B.Id!.Value, TypeP.Id));
    }

    [Fact]
    public async Task StockHistory_AndBalance()
    {
        using var host = new TestHost();
        var s = new Stock(host);
        var inventory = host.Get<IInventoryService>();

        var history = await inventory.GetStockHistoryAsync(new InventoryFilter { ProductId = s.P.Id });
        // The day 2 transfer appears twice, -4 at origin A and +4 at destination B. The deleted
        // document's receipt is not listed.
        Assert.Equal([(1, "A", 10m), (2, "A", -4m), (2, "B", 4m)], history.Select(m => (m.Document.Date.Day, m.Location.Name, m.Quantity)));
        Assert.All(history, m => Assert.Equal(("P", "L", m.Date), (m.Product.Name, m.Lot!.Code, m.Document.Date)));

        var balance = await inventory.GetStockBalanceAsync(s.P.Id!.Value);
        // Both positive movements count in (10 + 4 = 14) against 4 out, leaving 14 - 4 = 10 on
        // hand over all locations.
        Assert.Equal((14m, 4m, 10m), (balance.QuantityIn, balance.QuantityOut, balance.OnHand));
    }

    [Fact]
    public async Task CurrentStock_PerProduct_AndPerPackaging()
    {
        using var host = new TestHost();
        var s = new Stock(host);
        var inventory = host.Get<IInventoryService>();
        List<Guid> ids = [s.P.Id!.Value, s.Q.Id!.Value];

        // Q is listed with 0 in A because its Id was asked for.
        Assert.Equal(new Dictionary<Guid, decimal> { [s.P.Id!.Value] = 6, [s.Q.Id!.Value] = 0 },
            await inventory.GetCurrentStockForProductsAsync(ids, new InventoryFilter { LocationId = s.A.Id }));
        var perPackaging = await inventory.GetCurrentStockForProductsAndPackagingsAsync(ids);
        // With no location filter, P totals 6 + 4 = 10 under K and Q totals 5 with no packaging.
        // Sorting by quantity fixes the order.
        Assert.Equal([(s.Q.Id, null, 5m), (s.P.Id, s.K.Id, 10m)],
            perPackaging.OrderBy(p => p.Quantity).Select(p => ((Guid?)p.ProductId, p.ProductPackagingId, p.Quantity)));
    }

    [Fact]
    public async Task PackagingMaterials_PerLevel_WithSeparators_AndStock()
    {
        using var host = new TestHost();
        var s = new Stock(host);
        var ctx = host.Get<AppDbContext>();
        ctx.Add(New(new UOM { Name = "un", Factor = 1, IsSystemBaseUnit = true }));
        ctx.SaveChanges();
        var unit = new UOM { Factor = 1 };
        Product box = s.P, label = New(new Product { Name = "label" }), pallet = New(new Product { Name = "pallet" });
        // Only a level with a per-layer count gets a separator id. SeparatorProduct is set on
        // every level, yet Q appears only once in the result.
        PackSpecLevel Level(int n, Product p, decimal q, int perLayer = 0) =>
            new() { LevelNumber = n, PackSpecMaterials = [new() { Product = p, UOM = unit, Quantity = q, QuantityPerLayer = perLayer, SeparatorProductId = perLayer > 0 ? s.Q.Id : null, SeparatorProduct = s.Q }] };
        var packSpecProduct = new PackSpecProduct
        {
            TotalQuantityUOM = new UOM { Factor = 12 },
            PackSpec = new PackSpec { PackSpecLevels = [Level(3, pallet, 1, 4), Level(1, box, 12), Level(2, label, 1)] }
        };

        // 15.5 dozen = 186 eggs, 12 a box: 15 boxes, a label each, a pallet and floor(14 / 4) separators.
        var materials = await host.Get<IPackagingMaterialService>().GetPackagingMaterialStockAsync(packSpecProduct, 15.5m, s.A.Id!.Value);
        // Expected in level-number order even though the levels are given as 3, 1, 2, with the
        // pallet level's separator just before the pallet. Available quantity is stock in A, where
        // only P has any.
        Assert.Equal([("P", 15m, 6m), ("label", 15m, 0m), ("Q", 3m, 0m), ("pallet", 1m, 0m)],
            materials.Select(m => (m.Product.Name, m.RequiredQuantity, m.AvailableQuantity)));
        // Each result carries the system base unit saved above, not the materials' own unit.
        Assert.All(materials, m => Assert.True(m.UOM.IsSystemBaseUnit));
    }
}
