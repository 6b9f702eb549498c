/*
 * Links a document to a production batch and holds a decimal quantity; either id may be null.
 */
namespace Shared.Data.Entities;

public class DocumentProductionBatch : BaseDbEntity
{
    public Guid? DocumentId { get; set; }
    public Document? Document { get; set; }
    public Guid? ProductionBatchId { get; set; }
    public ProductionBatch? ProductionBatch { get; set; }
    public decimal Quantity { get; set; }
}
