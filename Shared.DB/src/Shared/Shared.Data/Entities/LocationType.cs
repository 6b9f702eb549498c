/*
 * Location type that only records whether it counts as a root.
 */
namespace Shared.Data.Entities;

public class LocationType : BaseDbEntity
{
    public bool IsRoot { get; set; }
}
