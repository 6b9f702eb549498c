/*
 * ProductSupplier repository with SearchFields set to Id, plus GetAllOfProductAsync, which loads
 * the supplier links of one product.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DBProductSupplierRepository : DBBaseEntityRepository<ProductSupplier>, IProductSupplierRepository
{
    public DBProductSupplierRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id];
    }

    /// <summary>
    /// Matches ProductId exactly; a product with no supplier rows yields an empty list, not null.
    /// </summary>
    public async Task<List<ProductSupplier>> GetAllOfProductAsync(Guid productId)
    {
        return await Query().Where(e => e.ProductId == productId).ToListAsync();
    }
}
