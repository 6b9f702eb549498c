/*
 * Saves a terminal template together with its list of template screens in one transaction, then
 * raises a created or updated event. _saveAsync detaches the screen list from the template and
 * inserts or updates the template depending on whether it has an Id. SyncTerminalTemplateScreens
 * then makes the stored screens for that template match the detached list. AddAsync and
 * UpdateAsync differ only in the event they raise.
 */
#nullable disable

using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Shared.Events;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services;

public class DBTerminalTemplateService : DBBaseEntityService<TerminalTemplate>, ITerminalTemplateService
{
    private readonly ITerminalTemplateRepository _terminalTemplateRepository;
    private readonly ITerminalTemplateScreenRepository _terminalTemplateScreenRepository;

    public DBTerminalTemplateService(AppDbContext dbContext, ITerminalTemplateRepository terminalTemplateRepository, ITerminalTemplateScreenRepository terminalTemplateScreenRepository,
        IEntityEventStore entityEventStore) : base(dbContext, terminalTemplateRepository, entityEventStore)
    {
        _terminalTemplateRepository = terminalTemplateRepository;
        _terminalTemplateScreenRepository = terminalTemplateScreenRepository;
    }

    public override async Task<TerminalTemplate> AddAsync(TerminalTemplate terminalTemplate)
    {
        var savedTerminalTemplate = await _saveAsync(terminalTemplate);
        await _entityEventStore.Raise(new EntityCreatedEvent<TerminalTemplate>(savedTerminalTemplate));
        return savedTerminalTemplate;
    }

    public override async Task<TerminalTemplate> UpdateAsync(TerminalTemplate terminalTemplate)
    {
        var savedTerminalTemplate = await _saveAsync(terminalTemplate);
        await _entityEventStore.Raise(new EntityUpdatedEvent<TerminalTemplate>(savedTerminalTemplate));
        return savedTerminalTemplate;
    }

    private async Task<TerminalTemplate> _saveAsync(TerminalTemplate terminalTemplate)
    {
        await using var transaction = await _dbContext.Database.BeginTransactionAsync();

        try
        {
            // The screens are taken off the template before it is saved, so the template write
            // does not carry them. A null list is treated as empty, which makes the sync delete
            // every stored screen of the template.
            var terminalTemplateScreens = terminalTemplate.TerminalTemplateScreens ?? new List<TerminalTemplateScreen>();

            terminalTemplate.TerminalTemplateScreens = null;

            if (!terminalTemplate.Id.HasValue)
            {
                terminalTemplate = await _terminalTemplateRepository.AddAsync(terminalTemplate);
            }
            else
            {
                terminalTemplate = await _terminalTemplateRepository.UpdateAsync(terminalTemplate);
            }

            // Runs after the template save so that a new template already has the Id the screens
            // are linked to.
            await SyncTerminalTemplateScreens(terminalTemplate, terminalTemplateScreens);

            await transaction.CommitAsync();

            return terminalTemplate;
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Incoming screens without an Id are added, those with an Id are updated, and stored screens
    /// whose Id is not among the incoming ones are deleted, in the order deletes, adds, updates.
    /// For stored Ids {1, 2, 3} and incoming [Id 2, no Id], screens 1 and 3 are deleted, a new
    /// screen is added and screen 2 is updated.
    /// </summary>
    private async Task SyncTerminalTemplateScreens(TerminalTemplate terminalTemplate, List<TerminalTemplateScreen> terminalTemplateScreens)
    {
        // All template screens are loaded and then filtered in memory by this template's Id.
        var existingTerminalTemplateScreens = (await _terminalTemplateScreenRepository.GetAllAsync(includes: null, false)).Where(tts => tts.TerminalTemplateId == terminalTemplate.Id)
            .ToList();

        var terminalTemplateScreensToAdd = terminalTemplateScreens.Where(ps => !ps.Id.HasValue).ToList();

        var terminalTemplateScreensToUpdate = terminalTemplateScreens.Where(ps => ps.Id.HasValue).ToList();

        var terminalTemplateScreensToDelete = existingTerminalTemplateScreens.ExceptBy(terminalTemplateScreensToUpdate.Select(ps => ps.Id), cps => cps.Id).ToList();

        foreach (var terminalTemplateScreen in terminalTemplateScreensToDelete)
        {
            await _terminalTemplateScreenRepository.DeleteAsync(terminalTemplateScreen);
        }

        foreach (var terminalTemplateScreen in terminalTemplateScreensToAdd)
        {
            terminalTemplateScreen.TerminalTemplateId = terminalTemplate.Id;

            await SaveTerminalTemplateScreenAsync(terminalTemplateScreen);
        }

        foreach (var terminalTemplateScreen in terminalTemplateScreensToUpdate)
        {
            // Every incoming screen is given this template's Id before it is saved, including
            // screens that carried a different TerminalTemplateId.
            terminalTemplateScreen.TerminalTemplateId = terminalTemplate.Id;

            await SaveTerminalTemplateScreenAsync(terminalTemplateScreen);
        }
    }

    private async Task<TerminalTemplateScreen> SaveTerminalTemplateScreenAsync(TerminalTemplateScreen terminalTemplateScreen)
    {
        // A TerminalScreenId that is already set wins over the Id of an attached TerminalScreen
        // object. The object itself is always cleared, so only the key is saved.
        if (terminalTemplateScreen.TerminalScreen != null)
        {
            if (!terminalTemplateScreen.TerminalScreenId.HasValue)
            {
                terminalTemplateScreen.TerminalScreenId = terminalTemplateScreen.TerminalScreen.Id;
            }
        }

        terminalTemplateScreen.TerminalScreen = null;

        if (!terminalTemplateScreen.Id.HasValue)
        {
            terminalTemplateScreen = await _terminalTemplateScreenRepository.AddAsync(terminalTemplateScreen);
        }
        else
        {
            terminalTemplateScreen = await _terminalTemplateScreenRepository.UpdateAsync(terminalTemplateScreen);
        }

        return terminalTemplateScreen;
    }
}
