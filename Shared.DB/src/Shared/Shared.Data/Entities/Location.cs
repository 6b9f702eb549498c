/*
 * A location with a name, code, address fields, a type, a country and a stock flag. The fixed
 * ProductionId gives code a known location to refer to.
 */
namespace Shared.Data.Entities;

public class Location : BaseDbEntity
{
    public static readonly Guid ProductionId = new("00000000-0000-0000-0003-000000000001");

    /// <summary>
    /// ParentId and Parent point to another Location, so locations can form a tree. Nothing here
    /// prevents a cycle or a self-parent.
    /// </summary>
    public Guid? ParentId { get; set; }
    public Location? Parent { get; set; }
    public Guid? TypeId { get; set; }
    public LocationType? Type { get; set; }
    public Guid? CountryId { get; set; }
    public Country? Country { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    /// <summary>
    /// HasStock is a plain bool, false unless set.
    /// </summary>
    public bool HasStock { get; set; }
    public string Address { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    public string PostalCode { get; set; } = string.Empty;
    public string EggProducerCode { get; set; } = string.Empty;
}
