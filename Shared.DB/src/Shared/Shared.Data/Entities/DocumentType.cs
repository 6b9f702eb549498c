/*
 * A document type with a code and a description. Two fixed ids, OPId and GTId, let other code
 * refer to specific types.
 */
namespace Shared.Data.Entities;

public class DocumentType : BaseDbEntity
{
    /// <summary>
    /// Static readonly Guids are parsed once from their literals and shared by all code that reads
    /// them.
    /// </summary>
    public static readonly Guid OPId = new("00000000-0000-0000-0001-000000000001");
    public static readonly Guid GTId = new("00000000-0000-0000-0001-000000000002");

    public string Code { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}
