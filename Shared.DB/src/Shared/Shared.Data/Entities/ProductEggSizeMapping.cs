/*
 * Maps a product id to an egg size, with the size also held as an object.
 */
namespace Shared.Data.Entities;

public class ProductEggSizeMapping : BaseDbEntity
{
    public Guid? ProductId { get; set; }
    public EggSize? EggSize { get; set; }
    public Guid? EggSizeId { get; set; }
}
