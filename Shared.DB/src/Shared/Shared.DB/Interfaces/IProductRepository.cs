/*
 * Declares Product data access beyond the base repository. It adds single-result lookups by
 * reference, barcode, supplier reference, supplier GTIN and packaging GTIN, and a list by product
 * type id. Listing, counting and paging take an optional ProductFilter.
 */
using Shared.Data.Entities;
using Shared.Data.Filters;

namespace Shared.DB.Interfaces;

public interface IProductRepository : IBaseEntityRepository<Product>
{
    Task<Product?> FindByReferenceAsync(string reference, string[]? includes = null);
    Task<Product?> FindByBarcodeAsync(string barcode, string[]? includes = null);
    Task<Product?> FindBySupplierReferenceAsync(Guid supplierId, string reference, string[]? includes = null);
    Task<Product?> FindBySupplierGTINAsync(Guid supplierId, string gtin, string[]? includes = null);
    Task<Product?> FindByPackagingGTINAsync(string gtin, string[]? includes = null);
    Task<List<Product>> GetOfTypeAsync(Guid productTypeId, string[]? includes = null);
    Task<List<Product>> GetAllAsync(ProductFilter? filter = null, string[]? includes = null);
    /// <summary>
    /// Takes the same search and filter as GetPaginatedAsync, so a caller can get the total that
    /// matches a paged listing.
    /// </summary>
    Task<int> GetCountAsync(string? search, ProductFilter? filter);
    Task<List<Product>> GetPaginatedAsync(int pageNumber, int pageSize, string? search = null, ProductFilter? filter = null, string[]? includes = null);
}
