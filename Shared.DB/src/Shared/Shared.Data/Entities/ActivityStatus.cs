/*
 * Status lookup with Code and Description, both defaulting to empty strings, and a fixed ActiveId
 * constant.
 */
namespace Shared.Data.Entities;

public class ActivityStatus : BaseDbEntity
{
    public static readonly Guid ActiveId = new("00000000-0000-0000-0004-000000000001");

    public string Code { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}
