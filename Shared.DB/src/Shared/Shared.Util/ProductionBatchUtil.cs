/*
 * Checks a ProductionBatch for empty fields without reading any store.
 */
using Shared.Data.Entities;

namespace Shared.Util;

public static class ProductionBatchUtil
{
    /// <summary>True when the batch holds every field the finished-product lot takes from it.</summary>
    public static bool IsComplete(ProductionBatch productionBatch)
    {
        // Whitespace-only strings count as missing. The location and production system count only
        // when those objects are on the batch, so a batch read without them returns false;
        // ProductionRunUtil.Includes loads both for a run's batches.
        return !string.IsNullOrWhiteSpace(productionBatch.BatchCode)
            && !string.IsNullOrWhiteSpace(productionBatch.TradeLotCode)
            && productionBatch.LotSequenceNumber != null
            && productionBatch.PackingCenterLocation?.Id != null
            && productionBatch.EggProductionSystem?.Id != null
            && !string.IsNullOrWhiteSpace(productionBatch.EggProducerCode)
            && productionBatch.LayDate != null
            && productionBatch.BestBeforeDate != null;
    }
}
