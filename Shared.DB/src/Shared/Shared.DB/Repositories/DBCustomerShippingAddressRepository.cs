/*
 * Repository for CustomerAddress entities that adds a lookup of every address belonging to one
 * customer, read without change tracking and with optional related data loaded by navigation name.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Shared.DB.Repositories;

public class DBCustomerShippingAddressRepository : DBBaseEntityRepository<CustomerAddress>, ICustomerShippingAddressRepository
{
    public DBCustomerShippingAddressRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [];
    }

    public async Task<List<CustomerAddress>> GetByCustomerIdAsync(Guid customerId, string[]? includes = null)
    {
        // Returned addresses are not tracked, so edits to them are not saved by this context.
        IQueryable<CustomerAddress> query = _dbSet.AsQueryable().AsNoTracking();

        if (includes != null)
        {
            foreach (string include in includes)
            {
                query = query.Include(include);
            }
        }

        // A customer with no addresses gives an empty list, not null.
        return await query
            .Where(ca => ca.CustomerId == customerId)
            .ToListAsync();
    }
}
