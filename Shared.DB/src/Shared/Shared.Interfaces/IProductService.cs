/*
 * Product service with nullable lookups by reference, barcode and packaging GTIN, and by a
 * supplier's reference or GTIN keyed by supplier id. It also lists all products of one type, and
 * has list and paged reads taking an optional ProductFilter.
 */
using Shared.Common;
using Shared.Data.Entities;
using Shared.Data.Filters;

namespace Shared.Interfaces;

public interface IProductService : IBaseEntityService<Product>
{
    Task<Product?> FindByReferenceAsync(string reference, string[]? includes = null);
    Task<Product?> FindByBarcodeAsync(string barcode, string[]? includes = null);
    Task<Product?> FindBySupplierReferenceAsync(Guid supplierId, string reference, string[]? includes = null);
    Task<Product?> FindBySupplierGTINAsync(Guid supplierId, string gtin, string[]? includes = null);
    Task<Product?> FindByPackagingGTINAsync(string gtin, string[]? includes = null);
    Task<List<Product>> GetOfTypeAsync(Guid productTypeId, string[]? includes = null);
    /// <summary>
    /// Because includes is a params array, paths can be passed after the filter as separate
    /// arguments.
    /// </summary>
    Task<List<Product>> GetAllAsync(ProductFilter? filter = null, params string[]? includes);
    Task<PaginatedResult<Product>> GetPaginatedAsync(int pageNumber, int pageSize, string? search = null, ProductFilter? filter = null, string[]? includeProperties = null);
}
