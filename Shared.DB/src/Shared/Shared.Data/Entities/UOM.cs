/*
 * Unit of measure with a decimal factor, a system base unit flag, a name and an abbreviation;
 * BaseUnitId is its fixed well-known id.
 */
namespace Shared.Data.Entities;

public class UOM : BaseDbEntity
{
    public static readonly Guid BaseUnitId = new("00000000-0000-0000-0002-000000000001");

    /// <summary>
    /// Factor is a plain decimal setter and defaults to 0 if never set.
    /// </summary>
    public decimal Factor { get; set; }
    public bool IsSystemBaseUnit { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Abbreviation { get; set; } = string.Empty;
}
