using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

/// <summary>
/// Repository for products, with lookups by reference, barcode, supplier reference or GTIN and
/// packaging GTIN, and with filtered listing, counting and paging. The supplier and packaging
/// lookups test the related ProductSuppliers or ProductPackagings rows inside the query, so they
/// return the product itself, not the link row. Counting and paging apply the same search and
/// OfFilter, so a count matches the pages it describes.
/// </summary>
public class DBProductRepository : DBBaseEntityRepository<Product>, IProductRepository
{
    public DBProductRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id, e => e.Name, e => e.Reference, e => e.Barcode];
    }

    public async Task<Product?> FindByReferenceAsync(string reference, string[]? includes = null)
    {
        // Exact match on Reference; null when no product has it.
        return await Query(includes).FirstOrDefaultAsync(e => e.Reference == reference);
    }

    public async Task<Product?> FindByBarcodeAsync(string barcode, string[]? includes = null)
    {
        return await Query(includes).FirstOrDefaultAsync(e => e.Barcode == barcode);
    }

    public async Task<Product?> FindBySupplierReferenceAsync(Guid supplierId, string reference, string[]? includes = null)
    {
        // Matches only when one supplier link holds both this supplier and this reference; the
        // same reference under another supplier does not match.
        return await Query(includes).FirstOrDefaultAsync(p => p.ProductSuppliers!.Any(ps => ps.SupplierId == supplierId && ps.SupplierReference == reference));
    }

    public async Task<Product?> FindBySupplierGTINAsync(Guid supplierId, string gtin, string[]? includes = null)
    {
        // Same shape as the supplier reference lookup, but compares the GTIN recorded on the
        // supplier link.
        return await Query(includes).FirstOrDefaultAsync(p => p.ProductSuppliers!.Any(ps => ps.SupplierId == supplierId && ps.SupplierGTIN == gtin));
    }

    public async Task<Product?> FindByPackagingGTINAsync(string gtin, string[]? includes = null)
    {
        // A product matches if any of its packagings carries this GTIN; null when none does.
        return await Query(includes).FirstOrDefaultAsync(p => p.ProductPackagings!.Any(pp => pp.GTIN == gtin));
    }

    public async Task<List<Product>> GetOfTypeAsync(Guid productTypeId, string[]? includes = null)
    {
        // Lists products of one type without applying a filter object.
        return await Query(includes).Where(p => p.ProductTypeId == productTypeId).ToListAsync();
    }

    public async Task<List<Product>> GetAllAsync(ProductFilter? filter = null, string[]? includes = null)
    {
        return await OfFilter(Query(includes), filter).ToListAsync();
    }

    public async Task<int> GetCountAsync(string? search, ProductFilter? filter)
    {
        // Same search and filter as GetPaginatedAsync but without includes, since only the number
        // of rows is needed.
        return await OfFilter(Search(Query(), search), filter).CountAsync();
    }

    public async Task<List<Product>> GetPaginatedAsync(int pageNumber, int pageSize, string? search = null, ProductFilter? filter = null, string[]? includes = null)
    {
        // Search, filter, Order with a null argument, then Page, the same chain as in the location
        // repository.
        return await Page(Order(OfFilter(Search(Query(includes), search), filter), null), pageNumber, pageSize).ToListAsync();
    }

    private static IQueryable<Product> OfFilter(IQueryable<Product> query, ProductFilter? filter)
    {
        // A null filter returns the query unchanged; every set field then narrows it with AND.
        if (filter == null) return query;
        if (filter.ActivityStatusId != null) query = query.Where(p => p.ActivityStatusId == filter.ActivityStatusId);
        // The pattern check treats an empty ProductTypeIds list like null, so it adds no condition
        // instead of matching nothing.
        if (filter.ProductTypeIds is { Count: > 0 }) query = query.Where(p => filter.ProductTypeIds.Contains(p.ProductTypeId!.Value));
        if (filter.EggProductionSystemId != null) query = query.Where(p => p.EggProductionSystemId == filter.EggProductionSystemId);
        if (filter.EggGradeId != null) query = query.Where(p => p.EggGradeId == filter.EggGradeId);
        return query;
    }
}
