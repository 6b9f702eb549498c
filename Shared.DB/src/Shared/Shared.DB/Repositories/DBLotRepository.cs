using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

/// <summary>
/// Repository for lots, filtered through one OfFilter that combines every set filter field with
/// AND. GetAllAsync lists the matching lots, while GetLastUpdatedAtAsync and GetUpdatedSinceAsync
/// let a caller read the latest change time and then fetch anything updated after it.
/// </summary>
public class DBLotRepository : DBBaseEntityRepository<Lot>, ILotRepository
{
    public DBLotRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id, e => e.Code];
    }

    public async Task<List<Lot>> GetAllAsync(LotFilter? filter = null, string[]? includes = null)
    {
        // Always passes includeDeleted as false, unlike the two timestamp methods, which let the
        // caller choose.
        return await OfFilter(filter, includes, false).ToListAsync();
    }

    public async Task<DateTime?> GetLastUpdatedAtAsync(LotFilter? filter = null, bool includeDeleted = false)
    {
        // The nullable cast makes this null instead of throwing when no lot matches.
        return await OfFilter(filter, null, includeDeleted).MaxAsync(l => (DateTime?)l.UpdatedAt);
    }

    public async Task<List<Lot>> GetUpdatedSinceAsync(DateTime dateTime, LotFilter? filter = null, string[]? includes = null, bool includeDeleted = false)
    {
        // Strict greater-than: a lot updated at exactly dateTime is not returned.
        return await OfFilter(filter, includes, includeDeleted).Where(l => l.UpdatedAt > dateTime).ToListAsync();
    }

    private IQueryable<Lot> OfFilter(LotFilter? filter, string[]? includes, bool includeDeleted)
    {
        var query = Query(includes, includeDeleted);
        // A null filter returns the plain query. Each non-null field then narrows it further; e.g.
        // ProductId and Code together find that product's lots with that code.
        if (filter == null) return query;
        if (filter.ProductId != null) query = query.Where(l => l.ProductId == filter.ProductId);
        if (filter.LotTypeId != null) query = query.Where(l => l.LotTypeId == filter.LotTypeId);
        if (filter.Code != null) query = query.Where(l => l.Code == filter.Code);
        if (filter.PackingCenterLocationId != null) query = query.Where(l => l.PackingCenterLocationId == filter.PackingCenterLocationId);
        if (filter.ProductionDate != null) query = query.Where(l => l.ProductionDate == filter.ProductionDate);
        if (filter.SequenceNumber != null) query = query.Where(l => l.SequenceNumber == filter.SequenceNumber);
        if (filter.SeriesId != null) query = query.Where(l => l.SeriesId == filter.SeriesId);
        return query;
    }
}
