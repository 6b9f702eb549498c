/*
 * Links an egg grader to a Location; these rows fill the grader's LayingHouses list.
 */
namespace Shared.Data.Entities;

public class EggGraderLayingHouse : BaseDbEntity
{
    public Guid? EggGraderId { get; set; }
    public EggGrader? EggGrader { get; set; }
    public Guid? LocationId { get; set; }
    public Location? Location { get; set; }
}
