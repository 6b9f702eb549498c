/*
 * Links an operation type entry to its pack spec and holds nothing else of its own.
 */
namespace Shared.Data.Entities;

public class PackSpecOperationType : BaseDbEntity
{
    public Guid? PackSpecId { get; set; }
    public PackSpec? PackSpec { get; set; }
}
