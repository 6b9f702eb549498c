/*
 * Lot type with a code, plus fixed ids RawEggId and FinishedProductId for the two types code
 * refers to directly.
 */
namespace Shared.Data.Entities;

public class LotType : BaseDbEntity
{
    public static readonly Guid RawEggId = new("00000000-0000-0000-0007-000000000001");
    public static readonly Guid FinishedProductId = new("00000000-0000-0000-0007-000000000002");

    public string Code { get; set; } = string.Empty;
}
