/*
 * A catalogue product with status, product type and stock tracking type, and egg attributes such
 * as defect, grade, production system and size. It holds three unit references: the main UOM and
 * default purchase and sales units, which may point to different UOM rows. Child lists cover
 * suppliers, allowed units, BOMs, handling unit type mappings, egg size mappings, packagings and
 * pack spec entries, and each is null until assigned.
 */
namespace Shared.Data.Entities;

public class Product : BaseDbEntity
{
    public Guid? ActivityStatusId { get; set; }
    public ActivityStatus? ActivityStatus { get; set; }
    public Guid? ProductTypeId { get; set; }
    public ProductType? ProductType { get; set; }
    public Guid? UOMId { get; set; }
    public UOM? UOM { get; set; }
    /// <summary>
    /// Default purchase and sales units are optional, separate from UOMId.
    /// </summary>
    public Guid? DefaultPurchaseUOMId { get; set; }
    public UOM? DefaultPurchaseUOM { get; set; }
    public Guid? DefaultSalesUOMId { get; set; }
    public UOM? DefaultSalesUOM { get; set; }
    public Guid? EggDefectId { get; set; }
    public EggDefect? EggDefect { get; set; }
    public Guid? EggGradeId { get; set; }
    public EggGrade? EggGrade { get; set; }
    public Guid? EggProductionSystemId { get; set; }
    public EggProductionSystem? EggProductionSystem { get; set; }
    public Guid? EggSizeId { get; set; }
    public EggSize? EggSize { get; set; }
    public Guid? StockTrackingTypeId { get; set; }
    public StockTrackingType? StockTrackingType { get; set; }
    public List<ProductSupplier>? ProductSuppliers { get; set; }
    public List<ProductUom>? ProductUoms { get; set; }
    public List<BOM>? BOMs { get; set; }
    public List<ProductHandlingUnitTypeMapping>? ProductHandlingUnitTypeMappings { get; set; }
    public List<ProductEggSizeMapping>? ProductEggSizeMappings { get; set; }
    public List<ProductPackaging>? ProductPackagings { get; set; }
    public List<PackSpecProduct>? PackSpecProducts { get; set; }
    /// <summary>
    /// Name and Reference start empty, while Barcode is nullable and so may be absent.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string Reference { get; set; } = string.Empty;
    public string? Barcode { get; set; }
}
