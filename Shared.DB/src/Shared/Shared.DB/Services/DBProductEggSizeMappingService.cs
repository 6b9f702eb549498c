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

    private IProductEggSizeMappingRepository _ProductEggSizeMappingRepository;
    public DBProductEggSizeMappingService(AppDbContext dbContext, IProductEggSizeMappingRepository ProductEggSizeMappingRepository, IEntityEventStore entityEventStore) : base(dbContext, ProductEggSizeMappingRepository, entityEventStore)
    {
        _ProductEggSizeMappingRepository = ProductEggSizeMappingRepository;
    }

    public async Task<List<ProductEggSizeMapping>> GetByProductIdAsync(Guid productId, string[]? includes = null)
    {
        return await _ProductEggSizeMappingRepository.GetByProductIdAsync(productId, includes);
    }
    public async Task<List<ProductEggSizeMapping>> GetAllAsync(ProductEggSizeMappingFilter? filter = null, string[]? includes = null, bool includeDeleted = false)
    {
        return await _ProductEggSizeMappingRepository.GetAllAsync(filter, includes, includeDeleted);
    }
}
