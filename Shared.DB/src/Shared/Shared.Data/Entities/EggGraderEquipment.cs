/*
 * A piece of equipment on an egg grader, holding its own list of consumable entries.
 */
namespace Shared.Data.Entities;

public class EggGraderEquipment : BaseDbEntity
{
    public Guid? EggGraderId { get; set; }
    public EggGrader? EggGrader { get; set; }
    public List<EggGraderEquipmentConsumable>? EggGraderEquipmentConsumables { get; set; }
}
