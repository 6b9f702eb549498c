/*
 * Company repository with only the base operations. Its search matches just the Id, which is
 * compared as text.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DBCompanyRepository : DBBaseEntityRepository<Company>, ICompanyRepository
{
    public DBCompanyRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id];
    }
}
