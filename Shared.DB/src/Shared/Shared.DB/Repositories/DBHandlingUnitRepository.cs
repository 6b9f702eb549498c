/*
 * Repository for handling units: a lookup by the label text stored in HandlingUnitIdentifier,
 * listings with an optional series filter, and a timestamp pair for reading changes since a known
 * time. OfFilter builds the shared query for the listing, the latest UpdatedAt and the
 * updated-since list, so all three apply the same series and includeDeleted choice.
 * GetLastCounterAsync reads the highest Counter already used for one series, location and calendar
 * day.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DBHandlingUnitRepository : DBBaseEntityRepository<HandlingUnit>, IHandlingUnitRepository
{
    public DBHandlingUnitRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id, e => e.HandlingUnitIdentifier];
    }

    public async Task<HandlingUnit?> FindByLabelCodeAsync(string labelCode, string[]? includes = null)
    {
        // Compares the label code with HandlingUnitIdentifier; returns null when no unit carries
        // that label.
        return await Query(includes).FirstOrDefaultAsync(e => e.HandlingUnitIdentifier == labelCode);
    }

    public async Task<List<HandlingUnit>> GetAllAsync(HandlingUnitFilter? filter = null, string[]? includes = null, bool includeDeleted = false)
    {
        return await OfFilter(filter, includes, includeDeleted).ToListAsync();
    }

    public async Task<int> GetLastCounterAsync(Series series, Location location, DateTime date)
    {
        // Truncates to midnight so any time on the same day matches; e.g. 14:30 on a day gives the
        // range from 00:00 that day up to, but excluding, 00:00 the next day.
        var day = date.Date;
        // Reads _dbSet directly, untracked, rather than through Query. Casting Counter to int?
        // makes MaxAsync return null instead of throwing when no row matches, and ?? turns that
        // into 0.
        return await _dbSet.AsNoTracking()
            .Where(h => h.SeriesId == series.Id && h.LocationCode == location.Code && h.Date >= day && h.Date < day.AddDays(1))
            .MaxAsync(h => (int?)h.Counter) ?? 0;
    }

    public async Task<DateTime?> GetLastUpdatedAtAsync(HandlingUnitFilter? filter = null, bool includeDeleted = false)
    {
        // The nullable cast makes MaxAsync return null when no handling unit matches, instead of
        // throwing.
        return await OfFilter(filter, null, includeDeleted).MaxAsync(h => (DateTime?)h.UpdatedAt);
    }

    public async Task<List<HandlingUnit>> GetUpdatedSinceAsync(DateTime dateTime, HandlingUnitFilter? filter = null, string[]? includes = null, bool includeDeleted = false)
    {
        // Strictly later than dateTime, so passing the last GetLastUpdatedAtAsync result leaves
        // out rows stamped exactly at that instant.
        return await OfFilter(filter, includes, includeDeleted).Where(h => h.UpdatedAt > dateTime).ToListAsync();
    }

    private IQueryable<HandlingUnit> OfFilter(HandlingUnitFilter? filter, string[]? includes, bool includeDeleted)
    {
        var query = Query(includes, includeDeleted);
        // The series condition is added only when a SeriesId is given; a null filter leaves the
        // query unfiltered.
        if (filter?.SeriesId != null) query = query.Where(h => h.SeriesId == filter.SeriesId);
        return query;
    }
}
