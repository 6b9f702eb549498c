/*
 * Derives stock figures from document line allocations rather than from a stored balance.
 * GetMovementsAsync is the single source: every public method either groups and sums its signed
 * movements in memory or, for stock levels and history, also loads the referenced products, lots,
 * handling units, locations and documents with one query per entity type through LoadAsync,
 * joining them by id. A location or product filter is applied while reading the movements, so it
 * narrows every figure built from them in the same way.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.Data.Models;
using Shared.Data.ValueObjects;
using Shared.DB.Interfaces;
using Movement = (System.Guid DocumentId, System.DateTime Date, System.Guid ProductId, System.Guid? LotId, System.Guid? ProductPackagingId, System.Guid LocationId, System.Guid? HandlingUnitId, decimal Quantity);

namespace Shared.DB.Repositories;

/// <summary>
/// Stock is what the documents moved: each allocation of a document and line not deleted moves its base quantity
/// out of its origin location and handling unit and into its destination ones. SQLite can't sum decimals,
/// so the movements are read as rows and summed here.
/// </summary>
public class DBInventoryRepository(AppDbContext dbContext) : IInventoryRepository
{
    public async Task<List<RawStockLevel>> GetRawStockLevelsAsync(InventoryFilter? filter = null)
    {
        // Groups by product, lot, handling unit and location and sums the signed quantities; e.g.
        // +10 in and -4 out at the same spot give 6. Zero and negative totals are kept here.
        return (await GetMovementsAsync(filter))
            .GroupBy(m => (m.ProductId, m.LotId, m.HandlingUnitId, m.LocationId))
            .Select(g => new RawStockLevel
            {
                ProductId = g.Key.ProductId,
                LotId = g.Key.LotId,
                HandlingUnitId = g.Key.HandlingUnitId,
                LocationId = g.Key.LocationId,
                Quantity = g.Sum(m => m.Quantity)
            })
            .ToList();
    }

    public async Task<List<StockLevel>> GetStockLevelsAsync(InventoryFilter? filter = null)
    {
        // Keeps only positive totals, so emptied or overdrawn spots drop out before any entities
        // are loaded.
        var levels = (await GetRawStockLevelsAsync(filter)).Where(l => l.Quantity > 0).ToList();
        // One query per entity type. The dictionary indexers below throw KeyNotFoundException if
        // an id from a level has no row in the loaded set.
        var products = await LoadAsync(dbContext.Products, levels.Select(l => (Guid?)l.ProductId));
        var lots = await LoadAsync(dbContext.Lots, levels.Select(l => l.LotId));
        var handlingUnits = await LoadAsync(dbContext.HandlingUnits, levels.Select(l => l.HandlingUnitId));
        var locations = await LoadAsync(dbContext.Locations, levels.Select(l => (Guid?)l.LocationId));
        return levels.Select(l => new StockLevel
        {
            Product = products[l.ProductId],
            Lot = l.LotId == null ? null : lots[l.LotId.Value],
            HandlingUnit = l.HandlingUnitId == null ? null : handlingUnits[l.HandlingUnitId.Value],
            Location = locations[l.LocationId],
            Available = l.Quantity
        }).ToList();
    }

    public async Task<List<HandlingUnit>> GetHandlingUnitsInLocationAsync(Guid locationId, Guid? productTypeId = null, string[]? includes = null)
    {
        // The location filter makes GetMovementsAsync keep only the side at this location, so each
        // total is what one handling unit holds here; loose stock with no handling unit is
        // dropped.
        var levels = (await GetRawStockLevelsAsync(new InventoryFilter { LocationId = locationId }))
            .Where(l => l.Quantity > 0 && l.HandlingUnitId != null)
            .ToList();
        if (productTypeId != null)
        {
            // Product type is not on the movement, so the distinct product ids are checked against
            // Products in one query and levels of other types are removed.
            var productIds = levels.Select(l => (Guid?)l.ProductId).Distinct().ToList();
            var ofType = await dbContext.Products.AsNoTracking()
                .Where(p => productIds.Contains(p.Id) && p.ProductTypeId == productTypeId)
                .Select(p => p.Id!.Value)
                .ToListAsync();
            levels = levels.Where(l => ofType.Contains(l.ProductId)).ToList();
        }
        // A handling unit that holds several products or lots appears in several levels; Distinct
        // collapses them to one id.
        var ids = levels.Select(l => l.HandlingUnitId).Distinct().ToList();
        IQueryable<HandlingUnit> query = dbContext.HandlingUnits.AsNoTracking();
        // A null includes becomes an empty array and skips the loop; each name goes to the string
        // overload of Include.
        foreach (var include in includes ?? [])
        {
            query = query.Include(include);
        }
        // Returns the handling units without quantities and in no particular order.
        return await query.Where(h => ids.Contains(h.Id)).ToListAsync();
    }

    public async Task<List<StockMovement>> GetStockHistoryAsync(InventoryFilter? filter = null)
    {
        // Sorted by document date only; OrderBy is stable, so movements on the same date keep the
        // order they were read in, with each allocation's origin side before its destination side.
        var movements = (await GetMovementsAsync(filter)).OrderBy(m => m.Date).ToList();
        // History reports no handling unit, so handling units are not loaded here.
        var documents = await LoadAsync(dbContext.Documents, movements.Select(m => (Guid?)m.DocumentId));
        var products = await LoadAsync(dbContext.Products, movements.Select(m => (Guid?)m.ProductId));
        var lots = await LoadAsync(dbContext.Lots, movements.Select(m => m.LotId));
        var locations = await LoadAsync(dbContext.Locations, movements.Select(m => (Guid?)m.LocationId));
        return movements.Select(m => new StockMovement
        {
            Date = m.Date,
            Document = documents[m.DocumentId],
            Product = products[m.ProductId],
            Lot = m.LotId == null ? null : lots[m.LotId.Value],
            Location = locations[m.LocationId],
            Quantity = m.Quantity
        }).ToList();
    }

    public async Task<StockBalance> GetStockBalanceAsync(Guid productId)
    {
        var movements = await GetMovementsAsync(new InventoryFilter { ProductId = productId });
        // Positive movements count as in and negative ones as out; e.g. +10, -3, +5, -2 give in
        // 15, out 5 and on hand 10. A transfer between two locations adds the same amount to both
        // in and out and leaves on hand unchanged.
        var quantityIn = movements.Where(m => m.Quantity > 0).Sum(m => m.Quantity);
        var quantityOut = -movements.Where(m => m.Quantity < 0).Sum(m => m.Quantity);
        return new StockBalance
        {
            ProductId = productId,
            QuantityIn = quantityIn,
            QuantityOut = quantityOut,
            OnHand = quantityIn - quantityOut
        };
    }

    public async Task<Dictionary<Guid, decimal>> GetCurrentStockForProductsAsync(List<Guid> productIds, InventoryFilter? filter = null)
    {
        // The product list narrows the query, together with filter.ProductId when that is set.
        var movements = await GetMovementsAsync(filter, productIds);
        // Distinct prevents the duplicate-key exception ToDictionary would raise for repeated ids;
        // a product with no movements maps to 0, since the sum of nothing is 0.
        return productIds.Distinct().ToDictionary(id => id, id => movements.Where(m => m.ProductId == id).Sum(m => m.Quantity));
    }

    public async Task<List<ProductQuantity>> GetCurrentStockForProductsAndPackagingsAsync(List<Guid> productIds, InventoryFilter? filter = null)
    {
        // Groups by product and packaging; movements with no packaging form their own
        // null-packaging group per product. Totals can be zero or negative.
        return (await GetMovementsAsync(filter, productIds))
            .GroupBy(m => (m.ProductId, m.ProductPackagingId))
            .Select(g => new ProductQuantity
            {
                ProductId = g.Key.ProductId,
                ProductPackagingId = g.Key.ProductPackagingId,
                Quantity = g.Sum(m => m.Quantity)
            })
            .ToList();
    }

    /// <summary>Each allocation as two signed movements: out of its origin, into its destination.</summary>
    private async Task<List<Movement>> GetMovementsAsync(InventoryFilter? filter, List<Guid>? productIds = null)
    {
        // Keeps only allocations that have a document, a line and a product; a movement's date
        // comes from its document.
        var query = dbContext.DocumentLineAllocations.AsNoTracking()
            .Where(a => a.Document != null && a.DocumentLine != null && a.ProductId != null);
        if (filter?.ProductId != null)
        {
            query = query.Where(a => a.ProductId == filter.ProductId);
        }
        if (productIds != null)
        {
            // Cast to Guid? so that Contains compares with the nullable ProductId column in the
            // translated query.
            var ids = productIds.Cast<Guid?>().ToList();
            query = query.Where(a => ids.Contains(a.ProductId));
        }
        if (filter?.LocationId != null)
        {
            // Fetches rows that touch the location on either side; the side filter below then
            // drops the side at the other location.
            query = query.Where(a => a.OriginLocationId == filter.LocationId || a.DestinationLocationId == filter.LocationId);
        }
        // Projects only the columns needed; the sums are done in memory afterwards.
        var rows = await query.Select(a => new
        {
            DocumentId = a.DocumentId!.Value, a.Document!.Date, ProductId = a.ProductId!.Value, a.LotId, a.ProductPackagingId,
            a.OriginLocationId, a.OriginHandlingUnitId, a.DestinationLocationId, a.DestinationHandlingUnitId, a.BaseQuantity
        }).ToListAsync();
        // Each row becomes up to two movements: -BaseQuantity at the origin and +BaseQuantity at
        // the destination. A side with no location is dropped, so a receipt with only a
        // destination gives a single +q. With a location filter, a transfer from A to B filtered
        // on A gives only the -q at A.
        return rows
            .SelectMany(r => new[]
            {
                (r.OriginLocationId, r.OriginHandlingUnitId, -r.BaseQuantity),
                (r.DestinationLocationId, r.DestinationHandlingUnitId, r.BaseQuantity)
            }.Where(side => side.Item1 != null && (filter?.LocationId == null || side.Item1 == filter.LocationId))
             .Select(side => (Movement)(r.DocumentId, r.Date, r.ProductId, r.LotId, r.ProductPackagingId, side.Item1!.Value, side.Item2, side.Item3)))
            .ToList();
    }

    private static async Task<Dictionary<Guid, T>> LoadAsync<T>(IQueryable<T> set, IEnumerable<Guid?> ids) where T : BaseDbEntity
    {
        // Drops null ids and duplicates before a single IN query; the result is keyed by Id so
        // callers can look rows up by the ids they passed.
        var list = ids.Where(id => id != null).Distinct().ToList();
        return await set.AsNoTracking().Where(e => list.Contains(e.Id)).ToDictionaryAsync(e => e.Id!.Value);
    }
}
