/*
 * Product type with a code and one fixed id, RawEggId.
 */
namespace Shared.Data.Entities;

public class ProductType : BaseDbEntity
{
    public static readonly Guid RawEggId = new("00000000-0000-0000-0005-000000000001");

    public string Code { get; set; } = string.Empty;
}
