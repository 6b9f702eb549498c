/*
 * Exposes the base entity service behaviour for TerminalTemplateScreen entities by wiring the
 * terminal template screen repository and event store into DBBaseEntityService, with no members of
 * its own.
 */
#nullable disable

using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services;

public class DBTerminalTemplateScreenService : DBBaseEntityService<TerminalTemplateScreen>, ITerminalTemplateScreenService
{
    public DBTerminalTemplateScreenService(AppDbContext dbContext, ITerminalTemplateScreenRepository terminalTemplateScreenRepository, IEntityEventStore entityEventStore) : base(dbContext,
        terminalTemplateScreenRepository, entityEventStore)
    {
    }
}
