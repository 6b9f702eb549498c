/*
 * Base operations for EggGrader, plus a lookup by code that returns EggGrader? when nothing
 * matches.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IEggGraderRepository : IBaseEntityRepository<EggGrader>
{
    Task<EggGrader?> FindByCodeAsync(string code, string[]? includes = null);
}
