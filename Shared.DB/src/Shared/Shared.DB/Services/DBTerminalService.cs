/*
 * Saves terminals after reducing each attached related object to its key, then raises a created or
 * updated event. AddAsync and UpdateAsync both go through _saveAsync, which picks insert or update
 * by whether the terminal has an Id, so the event type follows which public method was called
 * rather than which branch ran. The find methods pass straight through to the terminal repository.
 */
#nullable disable

using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Shared.Events;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services;

public class DBTerminalService : DBBaseEntityService<Terminal>, ITerminalService
{
    private readonly ITerminalRepository _terminalRepository;

    public DBTerminalService(AppDbContext dbContext, ITerminalRepository terminalRepository, IEntityEventStore entityEventStore) : base(dbContext, terminalRepository, entityEventStore)
    {
        _terminalRepository = terminalRepository;
    }

    public async Task<Terminal> FindByCodeAsync(string code, string[] includes = null)
    {
        return await _terminalRepository.FindByCodeAsync(code, includes);
    }

    public async Task<List<Terminal>> GetByTerminalTypeCodeAsync(string terminalTypeCode, string[] includes = null)
    {
        return await _terminalRepository.GetByTerminalTypeCodeAsync(terminalTypeCode, includes);
    }

    public override async Task<Terminal> AddAsync(Terminal terminal)
    {
        var savedTerminal = await _saveAsync(terminal);
        await _entityEventStore.Raise(new EntityCreatedEvent<Terminal>(savedTerminal));
        return savedTerminal;
    }

    public override async Task<Terminal> UpdateAsync(Terminal terminal)
    {
        var savedTerminal = await _saveAsync(terminal);
        await _entityEventStore.Raise(new EntityUpdatedEvent<Terminal>(savedTerminal));
        return savedTerminal;
    }

    private async Task<Terminal> _saveAsync(Terminal terminal)
    {
        if (terminal == null) throw new ArgumentNullException(nameof(terminal));

        // Each attached related object has its Id copied into the matching foreign key and is then
        // cleared, so only key values reach the repository. An attached object overrides a key
        // that is already set: EggGraderId 5 with an EggGrader whose Id is 7 is saved as 7. The
        // caller's object is changed in place.
        if (terminal.EggGrader != null)
        {
            terminal.EggGraderId = terminal.EggGrader.Id;
            terminal.EggGrader = null;
        }

        if (terminal.ComponentLocation != null)
        {
            terminal.ComponentLocationId = terminal.ComponentLocation.Id;
            terminal.ComponentLocation = null;
        }

        if (terminal.FinishedProductLocation != null)
        {
            terminal.FinishedProductLocationId = terminal.FinishedProductLocation.Id;
            terminal.FinishedProductLocation = null;
        }

        if (terminal.Location != null)
        {
            terminal.LocationId = terminal.Location.Id;
            terminal.Location = null;
        }

        if (terminal.Series != null)
        {
            terminal.SeriesId = terminal.Series.Id;
            terminal.Series = null;
        }

        if (terminal.TerminalTemplate != null)
        {
            terminal.TerminalTemplateId = terminal.TerminalTemplate.Id;
            terminal.TerminalTemplate = null;
        }

        if (terminal.TerminalType != null)
        {
            terminal.TerminalTypeId = terminal.TerminalType.Id;
            terminal.TerminalType = null;
        }

        // Checked after the flattening, so a terminal that carries only a TerminalType object
        // still passes; the check throws before any transaction is opened.
        if (!terminal.TerminalTypeId.HasValue)
            throw new ArgumentNullException(nameof(terminal.TerminalTypeId));

        await using var transaction = await _dbContext.Database.BeginTransactionAsync();

        try
        {
            if (!terminal.Id.HasValue)
            {
                terminal = await _terminalRepository.AddAsync(terminal);
            }
            else
            {
                terminal = await _terminalRepository.UpdateAsync(terminal);
            }

            await transaction.CommitAsync();
            return terminal;
        }
        catch
        {
            // A failed add or update rolls back and rethrows, so AddAsync and UpdateAsync raise no
            // event.
            await transaction.RollbackAsync();
            throw;
        }
    }
}
