/*
 * Records a document's change from one status id to another, with the time and the user id, and
 * holds only ids, with no object references.
 */
namespace Shared.Data.Entities;

public class DocumentStatusChange : BaseDbEntity
{
    public Guid? DocumentId { get; set; }
    public Guid? OldDocumentStatusId { get; set; }
    public Guid? NewDocumentStatusId { get; set; }
    public DateTime ChangedAt { get; set; }
    public Guid? ChangedByUserId { get; set; }
}
