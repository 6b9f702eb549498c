/*
 * Sequence scope kind: Sscc is 0 and default, Lpn is 1.
 */
namespace Shared.Data.Enums;

public enum SequenceScopeTypeCode
{
    Sscc,
    Lpn
}
