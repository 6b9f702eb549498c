using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

/// <summary>
/// Repository for the lines of a product packaging, searched on Id, with a listing per packaging.
/// </summary>
public class DBProductPackagingLineRepository : DBBaseEntityRepository<ProductPackagingLine>, IProductPackagingLineRepository
{
    public DBProductPackagingLineRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id];
    }

    public async Task<List<ProductPackagingLine>> GetByProductPackagingIdAsync(Guid productPackagingId)
    {
        // Returns all lines of the packaging through Query() without includes; an empty list when
        // it has none.
        return await Query().Where(e => e.ProductPackagingId == productPackagingId).ToListAsync();
    }
}
