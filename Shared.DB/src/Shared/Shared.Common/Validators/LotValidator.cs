/*
 * Checks a Lot, failing first on a missing LotTypeId and then on a Code that is null, empty or
 * whitespace.
 */
using Shared.Data.Entities;

namespace Shared.Common.Validators;

public class LotValidator
{
    public ValidationResult Validate(Lot lot)
    {
        if (lot.LotTypeId == null) return ValidationResult.Invalid("LotType");
        if (string.IsNullOrWhiteSpace(lot.Code)) return ValidationResult.Invalid("Code");
        return ValidationResult.Valid();
    }
}
