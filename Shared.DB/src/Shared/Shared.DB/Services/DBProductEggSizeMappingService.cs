/*
 * Exposes product egg size mapping records through the shared entity service base and adds two
 * reads that delegate to the mapping repository: the mappings for one product, and a filtered
 * list.
 */
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DB.Interfaces;
using Shared.Data.DbContexts;
using Shared.Interfaces;
using Shared.Data.Models;
using Shared.Events.Interfaces;


namespace Shared.DB.Services;

public class DBProductEggSizeMappingService : DBBaseEntityService<ProductEggSizeMapping>, IProductEggSizeMappingService
{

    private IProductEggSizeMappingRepository _productEggSizeMappingRepository;
    public DBProductEggSizeMappingService(AppDbContext dbContext, IProductEggSizeMappingRepository productEggSizeMappingRepository, IEntityEventStore entityEventStore) : base(dbContext, productEggSizeMappingRepository, entityEventStore)
    {
        _productEggSizeMappingRepository = productEggSizeMappingRepository;
    }

    public async Task<List<ProductEggSizeMapping>> GetByProductIdAsync(Guid productId, string[]? includes = null)
    {
        return await _productEggSizeMappingRepository.GetByProductIdAsync(productId, includes);
    }
    /// <summary>
    /// Passes the filter, includes and deleted flag to the repository unchanged. includeDeleted
    /// defaults to false, and a null filter is handed on as null.
    /// </summary>
    public async Task<List<ProductEggSizeMapping>> GetAllAsync(ProductEggSizeMappingFilter? filter = null, string[]? includes = null, bool includeDeleted = false)
    {
        return await _productEggSizeMappingRepository.GetAllAsync(filter, includes, includeDeleted);
    }
}
