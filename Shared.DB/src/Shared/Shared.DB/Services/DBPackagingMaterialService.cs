/*
 * Works out which packaging materials a pack spec needs for a product quantity, and how many, then
 * how much of each is available at a location. GetPackagingMaterialsAsync walks the levels in
 * ascending LevelNumber, deriving each count from the quantity or from the previous level, and
 * inserts separators where a level defines them. GetPackagingMaterialStockAsync builds on that
 * list and fills in AvailableQuantity from inventory stock levels.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.Data.Models;
using Shared.DB.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services;

public class DBPackagingMaterialService(
    AppDbContext dbContext,
    IInventoryRepository inventoryRepository,
    IUOMService uomService)
    : IPackagingMaterialService
{
    private readonly IInventoryRepository _inventoryRepository = inventoryRepository;

    private readonly IUOMService _uomService = uomService;

    public async Task<List<PackagingMaterialStockModel>> GetPackagingMaterialsAsync(PackSpecProduct packSpecProduct,
        decimal quantity)
    {
        var packSpec = packSpecProduct.PackSpec;
        // A product without a pack spec yields an empty list, and so does a spec with no levels,
        // because the loop never runs.
        if (packSpec == null)
            return new List<PackagingMaterialStockModel>();

        var packSpecLevels = packSpec.PackSpecLevels ?? new List<PackSpecLevel>();

        var orderedLevels = packSpecLevels.OrderBy(m => m.LevelNumber);
        var previousLayerQuantity = 0m; // Количество для предыдущего слоя
        var packagingMaterialsStock = new List<PackagingMaterialStockModel>();

        // Every material, separators included, is reported in this single base unit, which is
        // fetched once.
        var uomUnit = await _uomService.GetSystemBaseUnitAsync();
        foreach (var packSpecLevel in orderedLevels)
        {
            // Only the first material of each level is counted, and a level with no materials
            // throws here.
            var packSpecMaterial = packSpecLevel.PackSpecMaterials.First();
            var requiredQuantity = 0m;
            // Levels are matched by LevelNumber: level 1 is computed from the quantity, the level
            // whose number equals the level count is fixed at 1, and any other level multiplies
            // the previous result. With a single level, the level-1 rule applies.
            if (packSpecLevel.LevelNumber == 1)
            {
                //Вычисляем количество базовых упаковок которые помещаются в единицу следующего уровня
                var levelQuantityInBase = packSpecMaterial.Quantity * packSpecMaterial.UOM.Factor;

                // For example, a quantity of 30 at factor 12 is 360 base units; packages of 30 at
                // factor 1 hold 30, so floor(360 / 30) gives 12.
                requiredQuantity =
                    Math.Floor((quantity * packSpecProduct.TotalQuantityUOM.Factor) / levelQuantityInBase);
            }
            else if (packSpecLevel.LevelNumber == orderedLevels.Count())
            {
                // Последний уровень, всегда 1 шт.)
                requiredQuantity = 1m;
            }
            else
            {
                // Каждый уровень умножается на количество для предыдущего слоя
                requiredQuantity = previousLayerQuantity * packSpecMaterial.Quantity;
            }

            var material = new PackagingMaterialStockModel
            {
                Product = packSpecMaterial.Product,
                UOM = uomUnit,
                RequiredQuantity = requiredQuantity,
                AvailableQuantity = 0m
            };

            if (packSpecMaterial.QuantityPerLayer > 0)
            {
                // Вычисляем количество разделителей между слоями
                // Правило: 12 пакетов, после каждых 4 -> сначала пакет, потом разделитель
                // Слои: P1-P2-P3-P4 S1 P5-P6-P7-P8 S2 P9-P10-P11-P12
                // Разделители: после пакетов 4, 8 и т.д., но НЕ после последнего пакета (12)
                // Формула: floor((количество_для_предыдущего_слоя - 1) / количество_на_слой)
                // Примеры: 12 пакетов, каждые 4 -> floor(11 / 4) = floor(2.75) = 2 разделителя
                //          4 пакета, каждые 4 -> floor(3 / 4) = 0 разделителей (нет разделителей между слоями)
                //          8 пакетов, каждые 4 -> floor(7 / 4) = floor(1.75) = 1 разделитель
                if (packSpecMaterial.SeparatorProductId != null)
                {
                    // This uses the previous level's count rather than this level's; on level 1
                    // that count is still 0, so the result is floor(-1 / q), which is negative,
                    // and no separator is added.
                    var separatorsCount = Math.Floor((previousLayerQuantity - 1) / packSpecMaterial.QuantityPerLayer);
                    if (separatorsCount > 0)
                    {
                        // Вычисляем количество разделителей между слоями
                        var separatorMaterial = new PackagingMaterialStockModel
                        {
                            Product = packSpecMaterial.SeparatorProduct,
                            UOM = uomUnit,
                            RequiredQuantity = separatorsCount,
                            AvailableQuantity = 0m
                        };

                        // A separator goes into the list just before the material of the level
                        // that defines it.
                        packagingMaterialsStock.Add(separatorMaterial);
                    }
                }
            }

            packagingMaterialsStock.Add(material);
            // This count carries into the next iteration as the base for the multiplier and for
            // the separator count.
            previousLayerQuantity = requiredQuantity;
        }

        return packagingMaterialsStock;
    }

    public async Task<List<PackagingMaterialStockModel>> GetPackagingMaterialStockAsync(PackSpecProduct packSpecProduct,
        decimal quantity, Guid locationId)
    {
        var packagingMaterials = await GetPackagingMaterialsAsync(packSpecProduct, quantity);

        foreach (var material in packagingMaterials)
        {
            // One stock query is made per material, filtered by location and product; the sum
            // below adds the Available values of the rows that match this product.
            var stockLevels = await _inventoryRepository.GetStockLevelsAsync(new InventoryFilter
            {
                LocationId = locationId,
                ProductId = material.Product.Id!.Value
            });

            var availableStock = stockLevels
                .Where(sl => sl.Product.Id == material.Product.Id)
                .Sum(sl => sl.Available);
            material.AvailableQuantity = availableStock;
        }

        return packagingMaterials;
    }
}
