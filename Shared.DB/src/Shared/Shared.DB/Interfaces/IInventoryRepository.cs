/*
 * Stock queries that span entities, so this contract does not extend IBaseEntityRepository. Every
 * method is a Get, and each InventoryFilter parameter is optional.
 */
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.Data.Models;
using Shared.Data.ValueObjects;

namespace Shared.DB.Interfaces;

public interface IInventoryRepository
{
    Task<List<RawStockLevel>> GetRawStockLevelsAsync(InventoryFilter? filter = null);
    Task<List<StockLevel>> GetStockLevelsAsync(InventoryFilter? filter = null);
    Task<List<HandlingUnit>> GetHandlingUnitsInLocationAsync(Guid locationId, Guid? productTypeId = null, string[]? includes = null);
    Task<List<StockMovement>> GetStockHistoryAsync(InventoryFilter? filter = null);
    Task<StockBalance> GetStockBalanceAsync(Guid productId);
    /// <summary>
    /// Returns decimal amounts keyed by Guid, while the next method returns a list of
    /// ProductQuantity for the same inputs.
    /// </summary>
    Task<Dictionary<Guid, decimal>> GetCurrentStockForProductsAsync(List<Guid> productIds, InventoryFilter? filter = null);
    Task<List<ProductQuantity>> GetCurrentStockForProductsAndPackagingsAsync(List<Guid> productIds, InventoryFilter? filter = null);
}
