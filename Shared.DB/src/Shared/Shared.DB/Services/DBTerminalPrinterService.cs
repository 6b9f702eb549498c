/*
 * Keeps the stored printer rows of one terminal in line with a list of printer names reported for
 * it, inside a single database transaction. SyncAllAsync reads the current rows, deletes those
 * whose name is not in the list, adds a row for each name not yet stored, commits, and then
 * returns a fresh read of the terminal's printers.
 */
#nullable disable

using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services;

public class DBTerminalPrinterService : DBBaseEntityService<TerminalPrinter>, ITerminalPrinterService
{
    protected readonly ITerminalPrinterRepository _terminalPrinterRepository;

    public DBTerminalPrinterService(AppDbContext dbContext, ITerminalPrinterRepository terminalPrinterRepository, IEntityEventStore entityEventStore) : base(dbContext,
        terminalPrinterRepository, entityEventStore)
    {
        _terminalPrinterRepository = terminalPrinterRepository;
    }

    public async Task<List<TerminalPrinter>> SyncAllAsync(Guid terminalId, List<string> printers)
    {
        await using var transaction = await _dbContext.Database.BeginTransactionAsync();

        try
        {
            var currentPrinters = await _terminalPrinterRepository.GetByTerminalIdAsync(terminalId);
            // Names are matched by plain string equality, so a renamed printer shows up as one
            // delete plus one add; for example, stored {A, B} with incoming {B, C} deletes A, adds
            // C and leaves B untouched.
            var terminalPrintersToDelete = currentPrinters.Where(tp => !printers.Contains(tp.Name)).ToList();
            var currentPrinterNames = currentPrinters.Select(tp => tp.Name).ToList();

            var terminalPrintersToAdd = printers.Where(p => !currentPrinterNames.Contains(p))
                .Select(p => new TerminalPrinter()
                {
                    TerminalId = terminalId,
                    Name = p,
                }).ToList();

            foreach (var terminalPrinter in terminalPrintersToDelete)
            {
                await _terminalPrinterRepository.DeleteAsync(terminalPrinter);
            }

            foreach (var terminalPrinter in terminalPrintersToAdd)
            {
                await _terminalPrinterRepository.AddAsync(terminalPrinter);
            }

            await transaction.CommitAsync();


            return await _terminalPrinterRepository.GetByTerminalIdAsync(terminalId);
        }
        catch
        {
            // A failure in any read, delete or add rolls the transaction back and rethrows the
            // exception, so the caller gets no printer list.
            await transaction.RollbackAsync();
            throw;
        }
    }
}
