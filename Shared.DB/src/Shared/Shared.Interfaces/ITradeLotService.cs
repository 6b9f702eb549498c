/*
 * TradeLot entity service with a nullable lookup by code.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface ITradeLotService : IBaseEntityService<TradeLot>
{
    Task<TradeLot?> FindByCodeAsync(string code, string[]? includes = null);
}
