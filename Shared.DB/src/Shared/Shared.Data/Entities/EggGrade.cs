/*
 * Egg grade entity exposing one fixed id, AId, for comparisons.
 */
namespace Shared.Data.Entities;

public class EggGrade : BaseDbEntity
{
    public static readonly Guid AId = new("00000000-0000-0000-0006-000000000001");

}
