/*
 * Answers inventory stock queries: levels, history, balances and the handling units at a location.
 * Each method forwards its arguments unchanged to the inventory repository and returns that
 * result. Filtering and aggregation therefore happen in the repository, and no state is kept here
 * besides that repository.
 */
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.Data.Models;
using Shared.Data.ValueObjects;
using Shared.DB.Interfaces;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services;

public class DBInventoryService(
    IInventoryRepository inventoryRepository,
    IEntityEventStore entityEventStore
) : IInventoryService
{
    private readonly IInventoryRepository _inventoryRepository = inventoryRepository;

    public async Task<List<RawStockLevel>> GetRawStockLevelsAsync(InventoryFilter? filter = null)
    {
        return await _inventoryRepository.GetRawStockLevelsAsync(filter);
    }

    public async Task<List<StockLevel>> GetStockLevelsAsync(InventoryFilter? filter = null)
    {
        return await _inventoryRepository.GetStockLevelsAsync(filter);
    }

    /// <summary>
    /// productTypeId is optional, and a null value is passed through to the repository as it is.
    /// </summary>
    public async Task<List<HandlingUnit>> GetHandlingUnitsInLocationAsync(Guid locationId, Guid? productTypeId = null, string[]? includes = null)
    {
        return await _inventoryRepository.GetHandlingUnitsInLocationAsync(locationId, productTypeId, includes);
    }

    public async Task<List<StockMovement>> GetStockHistoryAsync(InventoryFilter? filter = null)
    {
        return await _inventoryRepository.GetStockHistoryAsync(filter);
    }

    public async Task<StockBalance> GetStockBalanceAsync(Guid productId)
    {
        return await _inventoryRepository.GetStockBalanceAsync(productId);
    }

    /// <summary>
    /// The result is keyed by product Id, with one decimal quantity for each product.
    /// </summary>
    public async Task<Dictionary<Guid, decimal>> GetCurrentStockForProductsAsync(
        List<Guid> productIds,
        InventoryFilter? filter = null)
    {
        return await _inventoryRepository.GetCurrentStockForProductsAsync(productIds, filter);
    }

    /// <summary>
    /// Unlike the dictionary variant, this returns a list of ProductQuantity entries exactly as the
    /// repository produces them.
    /// </summary>
    public async Task<List<ProductQuantity>> GetCurrentStockForProductsAndPackagingsAsync(
        List<Guid> productIds,
        InventoryFilter? filter = null)
    {
        return await _inventoryRepository.GetCurrentStockForProductsAndPackagingsAsync(productIds, filter);
    }
}
