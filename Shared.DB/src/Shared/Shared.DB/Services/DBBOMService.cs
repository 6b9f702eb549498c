/*
 * Serves BOM records through the inherited base entity service and adds one lookup that returns
 * every BOM for a product, passed straight to the BOM repository.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Shared.DB.Repositories;
using Shared.Events.Interfaces;
using Shared.Interfaces;
using System.Linq.Expressions;

namespace Shared.DB.Services;

public class DBBOMService : DBBaseEntityService<BOM>, IBOMService
{
    private readonly IBOMRepository _bomRepository;

    public DBBOMService(
        AppDbContext dbContext,
        IBOMRepository bomRepository,
        IEntityEventStore entityEventStore)
        : base(dbContext, bomRepository, entityEventStore)
    {
        _bomRepository = bomRepository;
    }

    /// <summary>
    /// Opens no transaction and raises no event; includes names related data for the repository to
    /// load, and null is passed on as is.
    /// </summary>
    public async Task<List<BOM>> GetByProductIdAsync(Guid productId, string[]? includes = null)
    {
        return await _bomRepository.GetByProductIdAsync(productId, includes);
    }
}
