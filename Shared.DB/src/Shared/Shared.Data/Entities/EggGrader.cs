/*
 * An egg grader attached to a packing center location and a grader type. It owns lists of laying
 * houses, equipment and product mappings, each null until assigned.
 */
namespace Shared.Data.Entities;

public class EggGrader : BaseDbEntity
{
    public Guid? EggGraderTypeId { get; set; }
    public EggGraderType? EggGraderType { get; set; }
    public Guid? PackingCenterLocationId { get; set; }
    public Location? PackingCenterLocation { get; set; }
    public List<EggGraderLayingHouse>? LayingHouses { get; set; }
    public List<EggGraderEquipment>? EggGraderEquipments { get; set; }
    public List<EggGraderProductMapping>? EggGraderProductMappings { get; set; }
    public string Code { get; set; } = string.Empty;
    /// <summary>
    /// Kept as a single nullable string; this class does not parse or check its contents.
    /// </summary>
    public string? TrackGroupLaneMappings { get; set; }
}
