/*
 * Checks a Document and stops at the first missing reference, naming it in the result's Reason.
 */
using Shared.Data.Entities;
using Shared.Data.Enums;

namespace Shared.Common.Validators;

public class DocumentValidator
{
    public ValidationResult Validate(Document document)
    {
        // Either the foreign key or the loaded object's Id counts, so a document built from
        // objects without ids set can still pass.
        if ((document.DocumentTypeId ?? document.DocumentType?.Id) == null)
            return ValidationResult.Invalid("DocumentType");
        if ((document.SeriesId ?? document.Series?.Id) == null)
            return ValidationResult.Invalid("Series");

        // A null line list counts as empty, so a document with no lines passes once type and
        // series are set.
        foreach (var line in document.DocumentLines ?? [])
        {
            // Text lines skip every check, including the check on their allocations.
            if (line.DocumentLineType == DocumentLineType.Text) continue;
            // Lot-association lines skip the product and UOM check, but their allocations are
            // still checked below.
            if (line.DocumentLineType != DocumentLineType.LotAssociation)
            {
                if ((line.ProductId ?? line.Product?.Id) == null) return ValidationResult.Invalid("DocumentLine.Product");
                if ((line.UOMId ?? line.UOM?.Id) == null) return ValidationResult.Invalid("DocumentLine.UOM");
            }
            foreach (var allocation in line.DocumentLineAllocations ?? [])
            {
                if ((allocation.ProductId ?? allocation.Product?.Id) == null) return ValidationResult.Invalid("DocumentLineAllocation.Product");
                if ((allocation.UOMId ?? allocation.UOM?.Id) == null) return ValidationResult.Invalid("DocumentLineAllocation.UOM");
            }
        }
        return ValidationResult.Valid();
    }
}
