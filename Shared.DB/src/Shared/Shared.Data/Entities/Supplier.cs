/*
 * A supplier with name, code and country, plus lists of laying houses and supplied product types
 * that stay null until assigned.
 */
namespace Shared.Data.Entities;

public class Supplier : BaseDbEntity
{
    public Guid? CountryId { get; set; }
    public Country? Country { get; set; }
    public List<SupplierLayingHouse>? SupplierLayingHouses { get; set; }
    public List<SupplierProductType>? SupplierProductTypes { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
}
