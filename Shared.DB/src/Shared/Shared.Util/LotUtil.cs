/*
 * Builds lot code strings and fills in new Lot objects in memory; nothing here reads or writes a
 * store.
 */
using Shared.Data.Entities;

namespace Shared.Util;

public static class LotUtil
{
    public static string GenerateHatcheryCode(string seriesCode, DateTime layDate, string eggProducerCode)
    {
        // The code is the series code, then the lay date as six yyMMdd digits, then the producer
        // code, joined with no separator.
        return seriesCode + layDate.ToString("yyMMdd") + eggProducerCode;
    }

    public static string GenerateDefaultCode(string seriesCode)
    {
        // Uses local time to the second, so two calls for the same series within one second give
        // the same code.
        return seriesCode + DateTime.Now.ToString("yyMMddHHmmss");
    }

    /// <summary>A new, unsaved raw-egg lot of the given lay date and producer.</summary>
    public static Lot CreateHatcheryLot(LotType lotType, Series? series, Product product, DateTime layDate, EggProductionSystem? eggProductionSystem, string? eggProducerCode)
    {
        // With no series the code starts with an empty string, and a null producer code adds
        // nothing, since C# concatenation treats null as empty. BestBeforeDate is 28 days after
        // layDate.
        return new Lot
        {
            LotType = lotType,
            LotTypeId = lotType.Id,
            Series = series,
            SeriesId = series?.Id,
            Product = product,
            ProductId = product.Id,
            LayDate = layDate,
            EggProductionSystem = eggProductionSystem,
            EggProductionSystemId = eggProductionSystem?.Id,
            EggProducerCode = eggProducerCode,
            Code = GenerateHatcheryCode(series?.Code ?? string.Empty, layDate, eggProducerCode!),
            BestBeforeDate = layDate.AddDays(28)
        };
    }
}
