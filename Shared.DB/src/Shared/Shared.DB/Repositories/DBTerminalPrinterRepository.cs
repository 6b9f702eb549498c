/*
 * TerminalPrinter repository with SearchFields set to Id and Name and a lookup of the printers
 * assigned to one terminal.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DBTerminalPrinterRepository : DBBaseEntityRepository<TerminalPrinter>, ITerminalPrinterRepository
{
    public DBTerminalPrinterRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id, e => e.Name];
    }

    /// <summary>
    /// An unknown terminal id, or one with no printers, yields an empty list.
    /// </summary>
    public async Task<List<TerminalPrinter>> GetByTerminalIdAsync(Guid terminalId)
    {
        return await Query().Where(e => e.TerminalId == terminalId).ToListAsync();
    }
}
