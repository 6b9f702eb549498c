/*
 * Maps an EggGraderProduct of a given egg grader to a Product, which makes the join between
 * grader-side and catalogue products; all three ids are optional.
 */
namespace Shared.Data.Entities;

public class EggGraderProductMapping : BaseDbEntity
{
    public Guid? EggGraderId { get; set; }
    public EggGrader? EggGrader { get; set; }
    public Guid? EggGraderProductId { get; set; }
    public EggGraderProduct? EggGraderProduct { get; set; }
    public Guid? ProductId { get; set; }
    public Product? Product { get; set; }
}
