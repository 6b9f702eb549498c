namespace Shared.Util;

/// <summary>
/// Include paths: a name matching no navigation makes the query throw.
/// </summary>
public static class DocumentUtil
{
    /// <summary>What counting a packed unit reads of its production-order document.</summary>
    public static readonly string[] DocumentOPIncludes =
    [
        "Series",
        "OriginLocation",
        "DocumentProductionBatches",
        "DocumentLines.Product",
        "DocumentLines.DocumentLineAllocations.Lot",
        "DocumentLines.DocumentLineAllocations.ProductionBatch"
    ];
}
