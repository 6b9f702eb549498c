/*
 * Repository for CustomerAddress entities, adding a read of every address for one customer id.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface ICustomerShippingAddressRepository : IBaseEntityRepository<CustomerAddress>
{
    Task<List<CustomerAddress>> GetByCustomerIdAsync(Guid customerId, string[]? includes = null);
}
