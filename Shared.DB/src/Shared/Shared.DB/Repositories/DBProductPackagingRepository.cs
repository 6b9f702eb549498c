/*
 * Reads ProductPackaging rows through the base repository's entity set, adding a lookup of every
 * packaging row for one product with optional related data loaded.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DBProductPackagingRepository : DBBaseEntityRepository<ProductPackaging>, IProductPackagingRepository
{
    public DBProductPackagingRepository(AppDbContext dbContext) : base(dbContext)
    {
        SearchFields = [];
    }

    public async Task<List<ProductPackaging>> GetByProductIdAsync(Guid productId, string[]? includes = null)
    {
        // Results are untracked, so edits to them are not saved unless reattached.
        IQueryable<ProductPackaging> query = _dbSet.AsQueryable().AsNoTracking();
        if (includes != null)
        {
            foreach (var inc in includes)
            {
                // Each string is an EF Core navigation path; a bad path throws when the query
                // runs.
                query = query.Include(inc);
            }
        }
        // Returns an empty list when the product has no packaging.
        return await query
            .Where(d => d.ProductId == productId)
            .ToListAsync();
    }
}
