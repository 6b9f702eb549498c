/*
 * Gives the next lot sequence number for a series, packing center location and production date.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface ILotSequenceCounterService : IBaseEntityService<LotSequenceCounter>
{
    Task<int> GetNextSequenceNumberAsync(Guid? seriesId, Guid? packingCenterLocationId, DateTime productionDate);
}
