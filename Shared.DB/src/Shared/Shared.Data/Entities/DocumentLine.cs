/*
 * Holds one line of a document: its line kind, product, unit and packaging, the ordered and actual
 * quantities in both line and base terms, and the allocations that split the line.
 * OriginDocumentLine lets a line point at another DocumentLine.
 */
using Shared.Data.Enums;

namespace Shared.Data.Entities;

public class DocumentLine : BaseDbEntity
{
    public Guid? DocumentId { get; set; }
    public Document? Document { get; set; }
    /// <summary>
    /// DocumentLineType is a non-nullable enum, so a new line starts as its first member, Origin,
    /// until set.
    /// </summary>
    public DocumentLineType DocumentLineType { get; set; }
    public Guid? OriginDocumentLineId { get; set; }
    /// <summary>
    /// Self-reference to another line; nothing here stops a line from pointing to itself.
    /// </summary>
    public DocumentLine? OriginDocumentLine { get; set; }
    public Guid? ProductId { get; set; }
    public Product? Product { get; set; }
    public Guid? UOMId { get; set; }
    public UOM? UOM { get; set; }
    public Guid? ProductPackagingId { get; set; }
    public ProductPackaging? ProductPackaging { get; set; }
    /// <summary>
    /// Quantity, OrderedQuantity, BaseQuantity, OrderedBaseQuantity and UOMFactor are all plain
    /// setters; this class computes none of them from the others.
    /// </summary>
    public decimal Quantity { get; set; }
    public decimal OrderedQuantity { get; set; }
    public decimal BaseQuantity { get; set; }
    public decimal OrderedBaseQuantity { get; set; }
    public decimal UOMFactor { get; set; }
    public string Description { get; set; } = string.Empty;
    public string ProductReference { get; set; } = string.Empty;
    public string UOMName { get; set; } = string.Empty;
    public string UOMAbbreviation { get; set; } = string.Empty;
    public List<DocumentLineAllocation>? DocumentLineAllocations { get; set; }
}
