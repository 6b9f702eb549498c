/*
 * Terminal repository searching on Id and Code, with finders by a terminal's own code and by the
 * code of its terminal type.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DBTerminalRepository : DBBaseEntityRepository<Terminal>, ITerminalRepository
{
    public DBTerminalRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id, e => e.Code];
    }

    public async Task<Terminal?> FindByCodeAsync(string code, string[]? includes = null)
    {
        return await Query(includes).FirstOrDefaultAsync(e => e.Code == code);
    }

    public async Task<List<Terminal>> GetByTerminalTypeCodeAsync(string terminalTypeCode, string[]? includes = null)
    {
        // The join to TerminalType happens in SQL whether or not includes names it; for any
        // non-null code, terminals with no type are left out.
        return await Query(includes).Where(t => t.TerminalType!.Code == terminalTypeCode).ToListAsync();
    }
}
