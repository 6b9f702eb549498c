/*
 * Declares SequenceCounter data access: the base operations plus a single lookup by the hash bytes
 * of a scope key.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface ISequenceCounterRepository : IBaseEntityRepository<SequenceCounter>
{
    Task<SequenceCounter?> FindByScopeKeyHashAsync(byte[] scopeKeyHash);
}
