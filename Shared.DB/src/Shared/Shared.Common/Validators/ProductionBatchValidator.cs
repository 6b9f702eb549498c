/*
 * Checks a ProductionBatch, which passes only when its ProductionRunId is set.
 */
using Shared.Data.Entities;

namespace Shared.Common.Validators;

public class ProductionBatchValidator
{
    public ValidationResult Validate(ProductionBatch productionBatch)
    {
        if (productionBatch.ProductionRunId == null) return ValidationResult.Invalid("ProductionRun");
        return ValidationResult.Valid();
    }
}
