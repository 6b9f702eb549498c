/*
 * Serves address records through the inherited base entity service, which forwards reads and
 * paging to the address repository and raises entity events after each add, update and delete.
 */
using Shared.Data.Entities;
using Shared.Data.DbContexts;
using Shared.DB.Interfaces;
using Shared.Interfaces;
using Shared.Events.Interfaces;

namespace Shared.DB.Services;

public class DBAddressService : DBBaseEntityService<Address>, IAddressService
{
    private readonly IAddressRepository _addressRepository;

    public DBAddressService(
        AppDbContext dbContext,
        IAddressRepository addressRepository,
        IEntityEventStore entityEventStore)
        : base(dbContext, addressRepository, entityEventStore)
    {
        _addressRepository = addressRepository;
    }
}
