/*
 * Declares TerminalPrinter data access: the base operations plus listing the printers of one
 * terminal id.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface ITerminalPrinterRepository : IBaseEntityRepository<TerminalPrinter>
{
    Task<List<TerminalPrinter>> GetByTerminalIdAsync(Guid terminalId);
}
