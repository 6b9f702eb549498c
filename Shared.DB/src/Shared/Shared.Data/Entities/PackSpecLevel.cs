/*
 * One numbered level of a pack spec, holding the materials used at that level.
 */
namespace Shared.Data.Entities;

public class PackSpecLevel : BaseDbEntity
{
    public Guid? PackSpecId { get; set; }
    public PackSpec? PackSpec { get; set; }
    public List<PackSpecMaterial>? PackSpecMaterials { get; set; }
    public int LevelNumber { get; set; }
}
