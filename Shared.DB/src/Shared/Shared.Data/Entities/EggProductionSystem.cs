/*
 * Egg production system whose Code is an int, defaulting to 0.
 */
namespace Shared.Data.Entities;

public class EggProductionSystem : BaseDbEntity
{
    public int Code { get; set; }
}
