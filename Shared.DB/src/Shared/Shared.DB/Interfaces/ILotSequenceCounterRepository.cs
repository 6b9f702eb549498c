/*
 * Base operations for LotSequenceCounter, plus finding the counter for one production date, or
 * null.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface ILotSequenceCounterRepository : IBaseEntityRepository<LotSequenceCounter>
{
    Task<LotSequenceCounter?> FindByProductionDateAsync(DateTime productionDate);
}
