/*
 * Checks a ProductionRun for an egg grader and a status, each met by either the id or a loaded
 * object's Id; the grader is tested first.
 */
using Shared.Data.Entities;

namespace Shared.Common.Validators;

public class ProductionRunValidator
{
    public ValidationResult Validate(ProductionRun productionRun)
    {
        if ((productionRun.EggGraderId ?? productionRun.EggGrader?.Id) == null) return ValidationResult.Invalid("EggGrader");
        if ((productionRun.ProductionRunStatusId ?? productionRun.ProductionRunStatus?.Id) == null) return ValidationResult.Invalid("ProductionRunStatus");
        return ValidationResult.Valid();
    }
}
