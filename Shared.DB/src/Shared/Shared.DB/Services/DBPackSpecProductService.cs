/*
 * Exposes pack spec product records through the shared entity service base and adds a lookup by
 * product id that delegates to the product repository.
 */
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Shared.Data.DbContexts;
using Shared.Interfaces;
using Shared.Events.Interfaces;

namespace Shared.DB.Services;

public class DBPackSpecProductService : DBBaseEntityService<PackSpecProduct>, IPackSpecProductService
{

    /// <summary>
    /// Holds the same object the base receives as its repository, kept with its specific type so
    /// the product id query can be called.
    /// </summary>
    private IPackSpecProductRepository _packSpecProductRepository;
    public DBPackSpecProductService(AppDbContext dbContext, IPackSpecProductRepository packSpecProductRepository, IEntityEventStore entityEventStore) 
        : base(dbContext, packSpecProductRepository, entityEventStore)
    {
        _packSpecProductRepository = packSpecProductRepository;
    }
    public async Task<List<PackSpecProduct>> GetByProductIdAsync(Guid productId, string[]? includes = null)
    {
        return await _packSpecProductRepository.GetByProductIdAsync(productId, includes);
    }
}
