/*
 * Syncs one terminal's TerminalPrinter records against a list of printer strings.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface ITerminalPrinterService : IBaseEntityService<TerminalPrinter>
{
    Task<List<TerminalPrinter>> SyncAllAsync(Guid terminalId, List<string> printers);
}
