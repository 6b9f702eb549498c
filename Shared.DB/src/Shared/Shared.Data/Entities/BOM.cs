/*
 * BOM entity linking an optional product and activity status to its lines and a fresh-egg
 * quantity.
 */
namespace Shared.Data.Entities;

public class BOM : BaseDbEntity
{
    public Guid? ProductId { get; set; }
    public Guid? ActivityStatusId { get; set; }
    public ActivityStatus? ActivityStatus { get; set; }
    public List<BOMLine>? Lines { get; set; }
    public decimal FreshEggQuantity { get; set; }
}
