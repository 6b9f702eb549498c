/*
 * Declares TradeLot data access: the base repository operations plus a lookup by code with
 * optional include paths.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface ITradeLotRepository : IBaseEntityRepository<TradeLot>
{
    Task<TradeLot?> FindByCodeAsync(string code, string[]? includes = null);
}
