/*
 * SupplierLayingHouse repository with SearchFields set to Id and a lookup of all laying-house rows
 * for one supplier.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DBSupplierLayingHouseRepository : DBBaseEntityRepository<SupplierLayingHouse>, ISupplierLayingHouseRepository
{
    public DBSupplierLayingHouseRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id];
    }

    /// <summary>
    /// An empty list comes back when the supplier has none or the id is unknown.
    /// </summary>
    public async Task<List<SupplierLayingHouse>> GetBySupplierIdAsync(Guid supplierId)
    {
        return await Query().Where(e => e.SupplierId == supplierId).ToListAsync();
    }
}
