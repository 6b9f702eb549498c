/*
 * Saves a terminal template together with its screen links inside one database transaction, then
 * raises a created or updated event for the saved template. AddAsync and UpdateAsync both go
 * through _saveAsync, which writes the template without its screens and then syncs the screen
 * links against what is stored: stored links missing from the input are deleted, links without an
 * Id are inserted, and links with an Id are updated. Each screen link is written with its
 * TerminalScreen navigation cleared, keeping only the foreign key. Events are raised only after
 * the commit, so a failed save raises none.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Shared.Events;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services;

/// <summary>
/// Database operations service for terminal templates
/// </summary>
public class TerminalTemplateService(
    AppDbContext dbContext,
    ITerminalTemplateRepository terminalTemplateRepository,
    ITerminalTemplateScreenRepository terminalTemplateScreenRepository,
    IEntityEventStore entityEventStore)
    : DBBaseEntityService<TerminalTemplate>(
            dbContext,
            terminalTemplateRepository,
            entityEventStore),
        ITerminalTemplateService
{
    private readonly ITerminalTemplateRepository _terminalTemplateRepository = terminalTemplateRepository;
    private readonly ITerminalTemplateScreenRepository _terminalTemplateScreenRepository = terminalTemplateScreenRepository;

    public override async Task<TerminalTemplate> AddAsync(TerminalTemplate terminalTemplate)
    {
        TerminalTemplate result = await _saveAsync(terminalTemplate);
        
        // Raised after _saveAsync has committed; if the save throws, this line is never reached.
        await _entityEventStore.Raise(new EntityCreatedEvent<TerminalTemplate>(result));

        return result;
    }
    
    public override async Task<TerminalTemplate> UpdateAsync(TerminalTemplate terminalTemplate)
    {
        TerminalTemplate result = await _saveAsync(terminalTemplate);
        await _entityEventStore.Raise(new EntityUpdatedEvent<TerminalTemplate>(result));

        return result;
    }
    
    private async Task<TerminalTemplate> _saveAsync(TerminalTemplate terminalTemplate)
    {
        // One transaction covers the template and every screen write, so an exception anywhere
        // rolls back all of them.
        using var transaction = await _dbContext.Database.BeginTransactionAsync();

        try
        {
            List<TerminalTemplateScreen> terminalTemplateScreens = terminalTemplate.TerminalTemplateScreens ?? [];

            // Screens are detached so the template repository does not write them through the
            // navigation; SyncTerminalTemplateScreens saves them separately.
            terminalTemplate.TerminalTemplateScreens = null;

            if(terminalTemplate.Id is null)
                terminalTemplate = await _terminalTemplateRepository.AddAsync(terminalTemplate);
            else
                terminalTemplate = await _terminalTemplateRepository.UpdateAsync(terminalTemplate);

            // Runs after the template is saved so that a new template already has the Id its
            // screens are linked to.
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

    private async Task SyncTerminalTemplateScreens(TerminalTemplate terminalTemplate, List<TerminalTemplateScreen> terminalTemplateScreens)
    {
        // Remove missing associations
        List<TerminalTemplateScreen> allDbTerminalTemplateScreens =
            [.. (await _terminalTemplateScreenRepository.GetAllAsync())
                .Where(tts => tts.TerminalTemplateId == terminalTemplate.Id)];

        List<TerminalTemplateScreen> terminalTemplateScreensToAdd = 
            [.. terminalTemplateScreens.Where(ps => ps.Id is null)];

        List<TerminalTemplateScreen> terminalTemplateScreensToUpdate = 
            [.. terminalTemplateScreens.Where(ps => ps.Id is not null)];

        // Stored links whose Id is not among the incoming ones are removed, e.g. stored A, B, C
        // with incoming A plus one new link deletes B and C, inserts the new link and updates A.
        List<TerminalTemplateScreen> terminalTemplateScreensToDelete =
            [.. allDbTerminalTemplateScreens.ExceptBy(terminalTemplateScreensToUpdate.Select(ps => ps.Id), cps => cps.Id)];

        foreach (var terminalTemplateScreen in terminalTemplateScreensToDelete)
        {
            await _terminalTemplateScreenRepository.DeleteAsync(terminalTemplateScreen);
        }

        // Insert missing associations
        foreach (var terminalTemplateScreen in terminalTemplateScreensToAdd)
        {
            terminalTemplateScreen.TerminalTemplateId = terminalTemplate.Id;
            await SaveTerminalTemplateScreenAsync(terminalTemplateScreen);
        }

        // Update existing associations
        foreach (var terminalTemplateScreen in terminalTemplateScreensToUpdate)
        {
            terminalTemplateScreen.TerminalTemplateId = terminalTemplate.Id;
            await SaveTerminalTemplateScreenAsync(terminalTemplateScreen);
        }
    }


    private async Task<TerminalTemplateScreen> SaveTerminalTemplateScreenAsync(TerminalTemplateScreen terminalTemplateScreen)
    {
        // When only the screen object was supplied, its Id is copied into the foreign key before
        // the object is cleared.
        if(terminalTemplateScreen.TerminalScreen != null && terminalTemplateScreen.TerminalScreenId == null)
            terminalTemplateScreen.TerminalScreenId = terminalTemplateScreen.TerminalScreen.Id;

        // Prevent the association of deeper objects
        terminalTemplateScreen.TerminalScreen = null;

        if(terminalTemplateScreen.Id is null)
            terminalTemplateScreen = await _terminalTemplateScreenRepository.AddAsync(terminalTemplateScreen);
        else
            terminalTemplateScreen = await _terminalTemplateScreenRepository.UpdateAsync(terminalTemplateScreen);

        return terminalTemplateScreen;
    }
}
