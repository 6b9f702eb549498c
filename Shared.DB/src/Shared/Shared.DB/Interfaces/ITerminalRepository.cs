/*
 * Declares Terminal data access: the base operations, a lookup by code, and a list by terminal
 * type code with optional include paths.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface ITerminalRepository : IBaseEntityRepository<Terminal>
{
    Task<Terminal?> FindByCodeAsync(string code, string[]? includes = null);
    Task<List<Terminal>> GetByTerminalTypeCodeAsync(string terminalTypeCode, string[]? includes = null);
}
