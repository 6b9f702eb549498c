/*
 * Holds one document's header: its type, status and series, the trading parties, locations,
 * transport, product, packaging and production data, and its child lines, packaging allocations
 * and production batch links. Each reference is a nullable Guid plus an object property of the
 * referenced type. The two are independent properties, so either one can be set while the other
 * stays null. Next to the references are plain strings named after fields of those types, such as
 * CustomerName or CarrierGln. This class neither fills them nor keeps them in step with the
 * referenced objects.
 */
namespace Shared.Data.Entities;

public class Document : BaseDbEntity
{
    public Guid? DocumentTypeId { get; set; }
    public DocumentType? DocumentType { get; set; }
    public Guid? DocumentStatusId { get; set; }
    public DocumentStatus? DocumentStatus { get; set; }
    public Guid? SeriesId { get; set; }
    public Series? Series { get; set; }
    public Guid? SupplierId { get; set; }
    public Supplier? Supplier { get; set; }
    public Guid? CustomerId { get; set; }
    public Customer? Customer { get; set; }
    public Guid? DeliveryCustomerAddressId { get; set; }
    public CustomerAddress? DeliveryCustomerAddress { get; set; }
    public Guid? OriginLocationId { get; set; }
    public Location? OriginLocation { get; set; }
    public Guid? DestinationLocationId { get; set; }
    public Location? DestinationLocation { get; set; }
    public Guid? EggGraderId { get; set; }
    public EggGrader? EggGrader { get; set; }
    public Guid? CarrierId { get; set; }
    public Carrier? Carrier { get; set; }
    public Guid? DriverId { get; set; }
    public Driver? Driver { get; set; }
    public Guid? ProductId { get; set; }
    public Product? Product { get; set; }
    public Guid? ProductPackagingId { get; set; }
    public ProductPackaging? ProductPackaging { get; set; }
    public Guid? VehicleId { get; set; }
    public Vehicle? Vehicle { get; set; }
    public Guid? BOMId { get; set; }
    public BOM? BOM { get; set; }
    /// <summary>
    /// ProductionLot's id property is ProductionLotId, declared at the end of the class rather than
    /// next to it.
    /// </summary>
    public Lot? ProductionLot { get; set; }
    /// <summary>
    /// The three child lists have no initializer, so they are null until assigned, not empty; check
    /// for null before iterating.
    /// </summary>
    public List<DocumentLine>? DocumentLines { get; set; }
    public List<PackagingMaterialAllocation>? PackagingMaterialAllocations { get; set; }
    public List<DocumentProductionBatch>? DocumentProductionBatches { get; set; }
    /// <summary>
    /// Date is not nullable, so an unset document carries default(DateTime) rather than null.
    /// </summary>
    public DateTime Date { get; set; }
    public int Number { get; set; }
    public string Barcode { get; set; } = string.Empty;
    /// <summary>
    /// QuantityPlanned and QuantityProduced are set independently; this class does no comparison or
    /// limit between them.
    /// </summary>
    public decimal QuantityPlanned { get; set; }
    public decimal QuantityProduced { get; set; }
    /// <summary>
    /// Creator and updater are kept as an optional employee id plus a name string; UpdatedByUserId
    /// is a separate id with no name beside it.
    /// </summary>
    public Guid? CreatedByEmployeeId { get; set; }
    public string CreatedByEmployeeName { get; set; } = string.Empty;
    public Guid? UpdatedByEmployeeId { get; set; }
    public string UpdatedByEmployeeName { get; set; } = string.Empty;
    public Guid? UpdatedByUserId { get; set; }
    public string DocumentTypeCode { get; set; } = string.Empty;
    public string DocumentTypeDescription { get; set; } = string.Empty;
    public string SeriesCode { get; set; } = string.Empty;
    public string SupplierName { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string VehicleModel { get; set; } = string.Empty;
    public string VehicleLicensePlate { get; set; } = string.Empty;
    public string CarrierName { get; set; } = string.Empty;
    public string CarrierGln { get; set; } = string.Empty;
    public string DriverName { get; set; } = string.Empty;
    public string OriginLocationName { get; set; } = string.Empty;
    public string OriginLocationAddress { get; set; } = string.Empty;
    public string OriginLocationCity { get; set; } = string.Empty;
    public string OriginLocationPostalCode { get; set; } = string.Empty;
    public string OriginLocationCountryName { get; set; } = string.Empty;
    public string DestinationLocationName { get; set; } = string.Empty;
    public string DestinationLocationAddress { get; set; } = string.Empty;
    public string DestinationLocationCity { get; set; } = string.Empty;
    public string DestinationLocationPostalCode { get; set; } = string.Empty;
    public string DestinationLocationCountryName { get; set; } = string.Empty;
    public Guid? ProductionLotId { get; set; }
}
