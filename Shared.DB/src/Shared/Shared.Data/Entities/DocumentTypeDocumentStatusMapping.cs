/*
 * Holds only an optional document type id beyond its base members.
 */
namespace Shared.Data.Entities;

public class DocumentTypeDocumentStatusMapping : BaseDbEntity
{
    public Guid? DocumentTypeId { get; set; }
}
