/*
 * Carrier service built on the base entity service. It adds lookups by code and VAT number, a
 * filtered list and filtered paging. It replaces AddAsync and UpdateAsync with one shared save
 * that strips country navigations and writes inside its own transaction. Events are raised after
 * that save commits, using the entity the repository returned.
 */
using Shared.Data.Entities;
using Shared.Data.DbContexts;
using Shared.Data.Filters;
using Shared.DB.Interfaces;
using Shared.Interfaces;
using Shared.Common;
using Shared.Events.Interfaces;
using Shared.Events;

namespace Shared.DB.Services;

public class DBCarrierService : DBBaseEntityService<Carrier>, ICarrierService
{
    private readonly ICarrierRepository _carrierRepository;

    public DBCarrierService(
        AppDbContext dbContext,
        ICarrierRepository carrierRepository,
        IEntityEventStore entityEventStore)
        : base(dbContext, carrierRepository, entityEventStore)
    {
        _carrierRepository = carrierRepository;
    }

    public async Task<Carrier?> FindByCodeAsync(string code, string[]? includes = null)
    {
        return await _carrierRepository.FindByCodeAsync(code, includes);
    }

    public async Task<Carrier?> FindByVatNumberAsync(string vatNumber, string[]? includes = null)
    {
        return await _carrierRepository.FindByVatNumberAsync(vatNumber, includes);
    }

    /// <summary>
    /// Filtered list; the filter, includes and includeDeleted flag are passed to the carrier
    /// repository unchanged.
    /// </summary>
    public async Task<List<Carrier>> GetAllAsync(
        CarrierFilter? filter = null,
        string[]? includes = null,
        bool includeDeleted = false)
    {
        return await _carrierRepository.GetAllAsync(
            filter,
            includes,
            includeDeleted);
    }

    /// <summary>
    /// Same page clamping as the base class, but with decimal division. For example, 23 carriers at
    /// pageSize 10 give ceil(2.3) = 3 pages, so pageNumber 7 becomes 3 and -1 also gives 3.
    /// </summary>
    public async Task<PaginatedResult<Carrier>> GetPaginatedAsync(
        int pageNumber,
        int pageSize,
        string? search = null,
        CarrierFilter? filter = null,
        string[]? includes = null)
    {
        var totalItemCount = await _carrierRepository.GetCountAsync(search);
        // With decimal operands, a pageSize of 0 throws DivideByZeroException here before any
        // query for items runs.
        var totalPages = (int)Math.Ceiling(((decimal)totalItemCount) / pageSize);
        if (totalPages <= 0)
        {
            totalPages = 1;
        }

        if (pageNumber == -1)
        {
            pageNumber = totalPages;
        }

        pageNumber = Math.Min(pageNumber, totalPages);
        if (pageNumber < 1)
        {
            pageNumber = 1;
        }

        var items = new List<Carrier>();
        try
        {

            items = await _carrierRepository.GetPaginatedAsync(
                    pageNumber,
                    pageSize,
                    search,
                    filter,
                    includes);
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
            throw;
        }

        return new PaginatedResult<Carrier>
        {
            Items = items,
            TotalPages = totalPages,
            CurrentPage = pageNumber,
            PageSize = pageSize,
            TotalItems = totalItemCount
        };
    }

    /// <summary>
    /// The add-or-update choice is made by _saveAsync from the Id, not by which of these two
    /// methods is called; this one always raises a created event.
    /// </summary>
    public override async Task<Carrier?> AddAsync(Carrier carrier)
    {
        var result = await _saveAsync(carrier);
        await _entityEventStore.Raise(new EntityCreatedEvent<Carrier>(result));
        return result;
    }

    public override async Task<Carrier?> UpdateAsync(Carrier carrier)
    {
        var result = await _saveAsync(carrier);
        await _entityEventStore.Raise(new EntityUpdatedEvent<Carrier>(result));
        return result;
    }

    /// <summary>
    /// Replaces the Country and AddressCountry navigation objects with their foreign key values
    /// before saving, so the repository receives only the ids and the caller's object loses those
    /// references. A null carrier throws ArgumentNullException.
    /// </summary>
    private async Task<Carrier?> _saveAsync(Carrier carrier)
    {
        if (carrier == null)
        {
            throw new ArgumentNullException(nameof(carrier));
        }

        if (carrier.Country != null)
        {
            carrier.CountryId = carrier.Country.Id;
            carrier.Country = null;
        }
        if (carrier.AddressCountry != null)
        {
            carrier.AddressCountryId = carrier.AddressCountry.Id;
            carrier.AddressCountry = null;
        }

        // Begins its own transaction, so this must not be called while the context already has
        // one; the commit covers the single add or update.
        using var transaction = await _dbContext.Database.BeginTransactionAsync();
        try
        {

            if (!carrier.Id.HasValue)
            {
                carrier = await _carrierRepository.AddAsync(carrier);
            }
            else
            {
                carrier = await _carrierRepository.UpdateAsync(carrier);
            }

            await transaction.CommitAsync();
            return carrier;
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

}
