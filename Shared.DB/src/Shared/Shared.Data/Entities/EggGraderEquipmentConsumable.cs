/*
 * Links a product, with its unit of measure, to one egg grader equipment as a consumable entry;
 * every link is optional.
 */
namespace Shared.Data.Entities;

public class EggGraderEquipmentConsumable : BaseDbEntity
{
    public Guid? EggGraderEquipmentId { get; set; }
    public EggGraderEquipment? EggGraderEquipment { get; set; }
    public Guid? ProductId { get; set; }
    public Product? Product { get; set; }
    public Guid? UOMId { get; set; }
    public UOM? UOM { get; set; }
}
