/*
 * TerminalScreen repository that only sets the inherited SearchFields to Id; all other behaviour
 * is inherited.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DBTerminalScreenRepository : DBBaseEntityRepository<TerminalScreen>, ITerminalScreenRepository
{
    public DBTerminalScreenRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id];
    }
}
