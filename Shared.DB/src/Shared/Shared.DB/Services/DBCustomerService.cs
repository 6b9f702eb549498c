/*
 * Customer service built on the base entity service. Besides lookups by code and VAT number and
 * filtered listing and paging, its save path writes a customer and its shipping addresses
 * together. AddAsync and UpdateAsync both call _saveAsync, which detaches the address list, saves
 * the customer, then reconciles the stored addresses against that list inside one transaction. The
 * event is then raised with the saved customer.
 */
using Shared.Data.Entities;
using Shared.Data.DbContexts;
using Shared.Data.Filters;
using Shared.DB.Interfaces;
using Shared.DB.Repositories;
using Shared.Interfaces;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Shared.Common;
using Shared.Events;
using Shared.Events.Interfaces;

namespace Shared.DB.Services;

public class DBCustomerService : DBBaseEntityService<Customer>, ICustomerService
{
    private readonly IAddressRepository _addressRepository;
    private readonly ICustomerRepository _customerRepository;
    private readonly ICustomerShippingAddressRepository _customerShippingAddressRepository;

    public DBCustomerService(
        AppDbContext dbContext,
        IAddressRepository addressRepository,
        ICustomerRepository customerRepository,
        ICustomerShippingAddressRepository customerShippingAddressRepository,
        IEntityEventStore entityEventStore)
        : base(dbContext, customerRepository, entityEventStore)
    {
        _addressRepository = addressRepository;
        _customerRepository = customerRepository;
        _customerShippingAddressRepository = customerShippingAddressRepository;
    }

    /// <summary>
    /// Plain pass-through to the customer repository; includes names related data to load with the
    /// result.
    /// </summary>
    public async Task<Customer?> FindByCodeAsync(string code, string[]? includes = null)
    {
        return await _customerRepository.FindByCodeAsync(code, includes);
    }

    public async Task<Customer?> FindByVatNumberAsync(string vatNumber, string[]? includes = null)
    {
        return await _customerRepository.FindByVatNumberAsync(vatNumber, includes);
    }

    public async Task<List<Customer>> GetAllAsync(
        CustomerFilter? filter = null,
        string[]? includes = null,
        bool includeDeleted = false)
    {
        return await _customerRepository.GetAllAsync(
            filter,
            includes,
            includeDeleted);
    }

    /// <summary>
    /// Same clamping as the carrier version: 0 customers give 1 page, and pageNumber -1 with 31
    /// customers at pageSize 15 becomes ceil(2.07) = 3.
    /// </summary>
    public async Task<PaginatedResult<Customer>> GetPaginatedAsync(
        int pageNumber,
        int pageSize,
        string? search = null,
        CustomerFilter? filter = null,
        string[]? includes = null)
    {
        var totalItemCount = await _customerRepository.GetCountAsync(search);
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

        var items = new List<Customer>();
        try
        {

            items = await _customerRepository.GetPaginatedAsync(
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

        return new PaginatedResult<Customer>
        {
            Items = items,
            TotalPages = totalPages,
            CurrentPage = pageNumber,
            PageSize = pageSize,
            TotalItems = totalItemCount
        };
    }

    /// <summary>
    /// Which repository call runs is decided by the Id inside _saveAsync; this method always raises
    /// a created event with the saved customer.
    /// </summary>
    public override async Task<Customer?> AddAsync(Customer customer)
    {
        var result = await _saveAsync(customer);
        await _entityEventStore.Raise(new EntityCreatedEvent<Customer>(result));
        return result;
    }

    public override async Task<Customer?> UpdateAsync(Customer customer)
    {
        var result = await _saveAsync(customer);
        await _entityEventStore.Raise(new EntityUpdatedEvent<Customer>(result));
        return result;
    }

    private async Task<Customer?> _saveAsync(Customer customer)
    {
        if (customer == null)
        {
            throw new ArgumentNullException(nameof(customer));
        }

        using var transaction = await _dbContext.Database.BeginTransactionAsync();
        try
        {
            // A null address list is treated as empty, so the sync below deletes every stored
            // address of the customer.
            var customerShippingAddresses = customer.CustomerAddresses ?? new List<CustomerAddress>();
            customer.CustomerAddresses = null;  // don't update/create from here

            if (!customer.Id.HasValue)
            {
                customer = await _customerRepository.AddAsync(customer);
            }
            else
            {
                customer = await _customerRepository.UpdateAsync(customer);
            }

            // Runs after the save, so a new customer already has the Id that the addresses are
            // linked to.
            await SyncCustomerShippingAddresses(customer, customerShippingAddresses);

            // One commit covers the customer and all address changes; any failure rolls back both.
            await transaction.CommitAsync();
            return customer;
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Reconciles stored addresses with the submitted list: stored ones whose Id is absent are
    /// deleted, ones without an Id are added, and ones with an Id are updated. Example: with A, B
    /// and C stored, submitting B plus a new D deletes A and C, adds D and updates B.
    /// </summary>
    private async Task SyncCustomerShippingAddresses(
        Customer customer,
        List<CustomerAddress> recordsToSync)
    {
        // customer.Id.Value relies on the save above having assigned an Id.
        var existing = await _customerShippingAddressRepository.GetByCustomerIdAsync(customer.Id.Value);
        var recordsToAdd = recordsToSync
            .Where(ps => !ps.Id.HasValue)
            .ToList();
        var recordsToUpdate = recordsToSync
            .Where(ps => ps.Id.HasValue)
            .ToList();
        List<Guid> updateIds = recordsToUpdate
            .Where(ps => ps != null)
            .Select(ps => ps.Id.Value)
            .ToList();

        // Delete records that are in the database but not exist in the data received from client
        var recordsToDelete = existing
            .Where(cps => { return cps.Id.HasValue && !updateIds.Contains(cps.Id.Value); })
            .ToList();
        // Deletions run first, then additions, then updates, each awaited in turn.
        foreach (var del in recordsToDelete)
        {
            await _customerShippingAddressRepository.DeleteAsync(del);
        }

        foreach (var add in recordsToAdd)
        {
            // Each record is linked to this customer, whatever CustomerId it arrived with.
            add.CustomerId = customer.Id;
            await SaveCustomerAddressAsync(add);
        }

        foreach (var update in recordsToUpdate)
        {
            update.CustomerId = customer.Id;
            await SaveCustomerAddressAsync(update);
        }
    }

    /// <summary>
    /// Clears the Customer navigation and swaps Country for its CountryId before saving, so the
    /// repository gets only foreign keys; a missing CustomerId throws before anything is written.
    /// </summary>
    private async Task<CustomerAddress?> SaveCustomerAddressAsync(CustomerAddress customerAddress)
    {
        customerAddress.Customer = null;

        if (customerAddress.CustomerId == null)
        {
            throw new ArgumentNullException(nameof(customerAddress.CustomerId));
        }

        if (customerAddress.Country != null)
        {
            customerAddress.CountryId = customerAddress.Country.Id;
            customerAddress.Country = null;
        }

        // Same Id rule as the rest of this service: no Id means insert, otherwise update.
        if (!customerAddress.Id.HasValue)
        {
            customerAddress = await _customerShippingAddressRepository.AddAsync(customerAddress);
        }
        else
        {
            customerAddress = await _customerShippingAddressRepository.UpdateAsync(customerAddress);
        }

        return customerAddress;
    }

}
