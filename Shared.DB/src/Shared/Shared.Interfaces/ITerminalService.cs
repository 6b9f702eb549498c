/*
 * Terminal service with a nullable lookup by code, and a list of the terminals of one terminal
 * type code.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface ITerminalService : IBaseEntityService<Terminal>
{
    Task<Terminal?> FindByCodeAsync(string code, string[]? includes = null);
    Task<List<Terminal>> GetByTerminalTypeCodeAsync(string terminalTypeCode, string[]? includes = null);
}
