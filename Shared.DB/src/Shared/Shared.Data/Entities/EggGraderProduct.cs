/*
 * Holds only an optional egg grader id besides its base members.
 */
namespace Shared.Data.Entities;

public class EggGraderProduct : BaseDbEntity
{
    public Guid? EggGraderId { get; set; }
}
