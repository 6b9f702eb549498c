using Shared.Common.Models;
using Shared.Data.Entities;
using Shared.Data.Enums;
using Shared.Data.Filters;
using Shared.Interfaces;

namespace Shared.Common.Services;

public class ProductionReplenishmentService(IInventoryService inventoryService)
{
    /// <summary>
    /// An entry for each product one unit of the run product consumes (its BOM and packaging lines, and the
    /// lot's product of each active supply that is no accumulator and whose zones meet the tracks of the
    /// run product's lanes), with the stock available of it
    /// (for a supply, of its lot) in the run's origin location, oldest lot first.
    /// </summary>
    public async Task<List<ReplenishmentProductModel>> CalculateReplenishmentsAsync(ProductionRunModel productionRunModel, Guid? productionRunProductId)
    {
        var replenishments = new List<ReplenishmentProductModel>();
        // A null id selects every run product. An id that matches none gives an empty list, and
        // then no entries at all.
        var runProducts = (productionRunModel.ProductionRunProducts ?? [])
            .Where(p => productionRunProductId == null || p.Id == productionRunProductId)
            .ToList();
        // Assumes each BOM line and packaging line has its Product loaded. DistinctBy keeps one
        // entry per product even when it appears in both a BOM and a packaging.
        var products = runProducts
            .SelectMany(p => (p.BOM?.Lines ?? []).Select(l => l.Product!)
                .Concat((p.ProductPackaging?.ProductPackagingLines ?? []).Select(l => l.Product!)))
            .DistinctBy(p => p.Id);
        // Awaited one at a time, so this makes one inventory query per product.
        foreach (var product in products)
        {
            replenishments.Add(await ReplenishmentAsync(productionRunModel, product, null));
        }
        // With no egg grader there are no tracks, so no supply gets an entry.
        var trackLaneMappings = productionRunModel.EggGrader == null ? new Dictionary<int, List<int>>() : new EggGraderModel(productionRunModel.EggGrader).TrackLaneMappings;
        // A track counts when its lanes overlap the lanes of any selected run product. For
        // example, with {1:[1,2], 2:[3,4]} and lanes [2], the tracks are [1].
        var tracks = trackLaneMappings.Where(t => runProducts.Any(p => t.Value.Intersect(p.Lanes).Any())).Select(t => t.Key).ToList();
        // The status code must equal "active" exactly. Each zone is parsed as a track number, and
        // a zone that is not a number throws.
        var supplies = (productionRunModel.ProductionRunSupplies ?? [])
            .Where(s => s.ProductionRunSupplyStatus?.Code == "active" && s.InfeedTypeCode != InfeedTypeCode.Accumulator && s.Lot != null
                && s.Zones.Select(int.Parse).Intersect(tracks).Any());
        foreach (var supply in supplies)
        {
            // Lot is checked non-null by the filter above, but its Product is assumed to be
            // loaded. A supply's entry may repeat a product already listed from a BOM, since it is
            // narrowed to that one lot.
            replenishments.Add(await ReplenishmentAsync(productionRunModel, supply.Lot!.Product!, supply.LotId));
        }
        return replenishments;
    }

    private async Task<ReplenishmentProductModel> ReplenishmentAsync(ProductionRunModel productionRunModel, Product product, Guid? lotId)
    {
        // Stock is looked up only in the run's origin location.
        var stockLevels = await inventoryService.GetStockLevelsAsync(new InventoryFilter
        {
            LocationId = productionRunModel.OriginLocationId,
            ProductId = product.Id
        });
        // A null lotId keeps every lot. Lines sort oldest first by LayDate, falling back to
        // ProductionDate. Lines with neither date, or with no lot, sort first, and ties keep
        // inventory order.
        return new ReplenishmentProductModel
        {
            Product = product,
            Lines = stockLevels
                .Where(sl => lotId == null || sl.Lot?.Id == lotId)
                .OrderBy(sl => sl.Lot?.LayDate ?? sl.Lot?.ProductionDate)
                .Select(sl => new ReplenishmentLineModel { StockLevel = sl })
                .ToList()
        };
    }
}
