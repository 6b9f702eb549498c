/*
 * Stores locations and serves filtered and paged queries over them. GetPaginatedAsync counts the
 * matches first, clamps the requested page into range, and only then fetches items. AddAsync and
 * UpdateAsync both go through _saveAsync, which converts navigations to foreign-key Ids, enforces
 * the location type's rules and writes in a transaction. Each then raises its event, and the event
 * follows the method called, not whether an Id exists.
 */
using Shared.Common;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DB.Interfaces;
using Shared.Events;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services;

public class DBLocationService(
    AppDbContext dbContext,
    ILocationRepository locationRepository,
    ILocationTypeRepository locationTypeRepository,
    IEntityEventStore entityEventStore
) : DBBaseEntityService<Location>(dbContext, locationRepository, entityEventStore), ILocationService
{
    private readonly ILocationRepository _locationRepository = locationRepository;
    private readonly ILocationTypeRepository _locationTypeRepository = locationTypeRepository;

    public async Task<List<Location>> GetAllAsync(LocationFilter? filter = null, string[]? includes = null,
        bool includeDeleted = false)
    {
        return await _locationRepository.GetAllAsync(filter, includes, includeDeleted);
    }

    public async Task<PaginatedResult<Location>> GetPaginatedAsync(int pageNumber, int pageSize, string? search = null,
        LocationFilter? filter = null, string[]? includes = null)
    {
        var totalItemCount = await _locationRepository.GetCountAsync(search, filter);
        // Pages round up: 25 items at pageSize 10 give ceil(2.5) = 3, while zero items give 0,
        // which is raised to 1 below so an empty result still has one page.
        var totalPages = (int)Math.Ceiling(totalItemCount / (double)pageSize);

        if (totalPages <= 0)
            totalPages = 1;

        // With the figures above, a request for page -1 becomes page 3.
        if (pageNumber == -1)
            // Если номер страницы равен -1
            pageNumber = totalPages;

        // A page past the end is clamped to the last one, and anything still below 1, such as 0 or
        // -5, becomes 1.
        pageNumber = Math.Min(pageNumber, totalPages);

        if (pageNumber < 1)
            pageNumber = 1;

        var items = new List<Location>();
        try
        {
            items = await _locationRepository.GetPaginatedAsync(pageNumber, pageSize, search, filter, includes);
        }
        catch (Exception e)
        {
            // The failure is written to the console and then rethrown, so callers still receive
            // the exception.
            Console.WriteLine(e);
            throw;
        }

        // CurrentPage reports the clamped page that was actually fetched, which may differ from
        // the requested one.
        return new PaginatedResult<Location>
        {
            Items = items,
            TotalPages = totalPages,
            CurrentPage = pageNumber,
            PageSize = pageSize,
            TotalItems = totalItemCount
        };
    }

    public override async Task<Location> AddAsync(Location location)
    {
        var result = await _saveAsync(location);
        await _entityEventStore.Raise(new EntityCreatedEvent<Location>(result));
        return result;
    }

    public override async Task<Location> UpdateAsync(Location location)
    {
        var result = await _saveAsync(location);
        await _entityEventStore.Raise(new EntityUpdatedEvent<Location>(result));
        return result;
    }

    private async Task<Location> _saveAsync(Location location)
    {
        if (location is null)
            throw new ArgumentNullException(nameof(location));

        // Each loaded navigation is swapped for its Id and then nulled, so only foreign keys reach
        // the repository; a null navigation keeps whatever foreign key was already set.
        if (location.Parent != null)
        {
            location.ParentId = location.Parent.Id;
            location.Parent = null;
        }

        if (location.Type != null)
        {
            location.TypeId = location.Type.Id!;
            location.Type = null;
        }

        if (location.Country != null)
        {
            location.CountryId = location.Country.Id!;
            location.Country = null;
        }

        // After that step TypeId must be set and must refer to a stored location type; otherwise
        // the save fails before any transaction opens.
        if (location.TypeId is null)
            throw new ArgumentNullException(nameof(location.TypeId));

        var type = await _locationTypeRepository.FindByIdAsync(location.TypeId.Value);
        if (type is null)
            throw new ArgumentException($"Location type with ID {location.TypeId} does not exist.",
                nameof(location.TypeId));

        // A location of a root type needs a country, and a location of any other type needs a
        // parent.
        if (type.IsRoot)
        {
            if (location.CountryId is null)
                throw new ArgumentNullException(nameof(location.CountryId));
        }
        else
        {
            if (location.ParentId is null)
                throw new ArgumentNullException(nameof(location.ParentId));
        }

        // The transaction is opened without first checking whether one is already active on the
        // context.
        using var transaction = await _dbContext.Database.BeginTransactionAsync();
        try
        {
            if (!location.Id.HasValue)
                location = await _locationRepository.AddAsync(location);
            else
                location = await _locationRepository.UpdateAsync(location);

            await transaction.CommitAsync();
            return location;
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }
}
