/*
 * EggGrader entity service with a nullable lookup by code.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface IEggGraderService : IBaseEntityService<EggGrader>
{
    Task<EggGrader?> FindByCodeAsync(string code, string[]? includes = null);
}
