/*
 * Lists the include paths for reading a production run with its grader, batches, products with BOM
 * and packaging lines, and supplies. The batch paths load PackingCenterLocation and
 * EggProductionSystem, which ProductionBatchUtil.IsComplete needs on each batch.
 */
namespace Shared.Util;

public static class ProductionRunUtil
{
    /// <summary>What counting a packed unit reads of the run.</summary>
    public static readonly string[] Includes =
    [
        "EggGrader",
        "ProductionBatches.PackingCenterLocation",
        "ProductionBatches.EggProductionSystem",
        "ProductionRunProducts.ProductionOrderDocument",
        "ProductionRunProducts.BOM.Lines.Product.ProductType",
        "ProductionRunProducts.BOM.Lines.Product.UOM",
        "ProductionRunProducts.ProductPackaging.ProductPackagingLines.Product.ProductType",
        "ProductionRunProducts.ProductPackaging.ProductPackagingLines.Product.UOM",
        "ProductionRunSupplies.ProductionRunSupplyStatus",
        "ProductionRunSupplies.Pavillion",
        "ProductionRunSupplies.EggProductionSystem",
        "ProductionRunSupplies.Lot.Product.ProductType"
    ];
}
