/*
 * SupplierProductType repository; SearchFields holds Id, and GetBySupplierIdAsync lists the
 * product-type links of one supplier.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DBSupplierProductTypeRepository : DBBaseEntityRepository<SupplierProductType>, ISupplierProductTypeRepository
{
    public DBSupplierProductTypeRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id];
    }

    /// <summary>
    /// Matches SupplierId exactly; no match yields an empty list rather than null.
    /// </summary>
    public async Task<List<SupplierProductType>> GetBySupplierIdAsync(Guid supplierId)
    {
        return await Query().Where(e => e.SupplierId == supplierId).ToListAsync();
    }
}
