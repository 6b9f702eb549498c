/*
 * Shared key, timestamps and IsDeleted flag; AppDbContext hides rows where IsDeleted is true.
 */
namespace Shared.Data.Entities;

public abstract class BaseDbEntity
{
    public Guid? Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public bool IsDeleted { get; set; }
}
