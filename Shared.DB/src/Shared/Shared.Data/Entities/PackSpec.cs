/*
 * A packing specification for one handling unit type. It owns operation types, numbered levels and
 * product entries, and each list stays null until assigned.
 */
namespace Shared.Data.Entities;

public class PackSpec : BaseDbEntity
{
    public Guid? HandlingUnitTypeId { get; set; }
    public HandlingUnitType? HandlingUnitType { get; set; }
    public List<PackSpecOperationType>? PackSpecOperationTypes { get; set; }
    public List<PackSpecLevel>? PackSpecLevels { get; set; }
    public List<PackSpecProduct>? PackSpecProducts { get; set; }
    public string Code { get; set; } = string.Empty;
}
