/*
 * ProductUom repository; SearchFields holds Id alone, and GetByProductIdAsync returns every row of
 * one product, or an empty list when it has none.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DBProductUomRepository : DBBaseEntityRepository<ProductUom>, IProductUomRepository
{
    public DBProductUomRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id];
    }

    public async Task<List<ProductUom>> GetByProductIdAsync(Guid productId)
    {
        return await Query().Where(e => e.ProductId == productId).ToListAsync();
    }
}
