/*
 * A product planned for a production run, tied to a production order document, BOM, packaging and
 * production state, with a quantity and lanes.
 */
namespace Shared.Data.Entities;

public class ProductionRunProduct : BaseDbEntity
{
    /// <summary>
    /// ProductionRunId is a bare id with no object property back to the run.
    /// </summary>
    public Guid? ProductionRunId { get; set; }
    public Guid? ProductionOrderDocumentId { get; set; }
    public Document? ProductionOrderDocument { get; set; }
    public Guid? ProductId { get; set; }
    public Product? Product { get; set; }
    public Guid? BOMId { get; set; }
    public BOM? BOM { get; set; }
    public Guid? ProductPackagingId { get; set; }
    public ProductPackaging? ProductPackaging { get; set; }
    public Guid? ProductionStateId { get; set; }
    public ProductionState? ProductionState { get; set; }
    public decimal Quantity { get; set; }
    /// <summary>
    /// Lanes starts as an empty list, not null, so callers can add to it at once.
    /// </summary>
    public List<int> Lanes { get; set; } = [];
}
