/*
 * A trade lot with a code, production date and producer type code.
 */
using Shared.Data.Enums;

namespace Shared.Data.Entities;

public class TradeLot : BaseDbEntity
{
    public string Code { get; set; } = string.Empty;
    public DateTime ProductionDate { get; set; }
    /// <summary>
    /// EggProducerTypeCode declares no members, so this field holds its default value 0 unless cast
    /// from an int.
    /// </summary>
    public EggProducerTypeCode EggProducerTypeCode { get; set; }
}
