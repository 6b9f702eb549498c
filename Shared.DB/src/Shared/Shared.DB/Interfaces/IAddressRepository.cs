/*
 * Repository for Address that adds nothing to the base entity operations.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IAddressRepository : IBaseEntityRepository<Address>
{

}
