using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

/// <summary>
/// Repository for the links between pack specs and products, searched on Id, listed either by pack
/// spec or by product.
/// </summary>
public class DBPackSpecProductRepository : DBBaseEntityRepository<PackSpecProduct>, IPackSpecProductRepository
{
    public DBPackSpecProductRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id];
    }

    public async Task<List<PackSpecProduct>> GetByPackSpecIdAsync(Guid packSpecId)
    {
        // Listing by pack spec takes no includes, whereas the listing by product can load
        // navigations.
        return await Query().Where(e => e.PackSpecId == packSpecId).ToListAsync();
    }

    public async Task<List<PackSpecProduct>> GetByProductIdAsync(Guid productId, string[]? includes = null)
    {
        // Lists every pack spec link of one product with the requested includes; an empty list
        // when the product has none.
        return await Query(includes).Where(e => e.ProductId == productId).ToListAsync();
    }
}
