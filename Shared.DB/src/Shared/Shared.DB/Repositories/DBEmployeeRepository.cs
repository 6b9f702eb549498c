using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

/// <summary>
/// Repository for Employee rows, searched on Id, Code and Name, with a lookup of one employee by
/// exact Code.
/// </summary>
public class DBEmployeeRepository : DBBaseEntityRepository<Employee>, IEmployeeRepository
{
    public DBEmployeeRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id, e => e.Code, e => e.Name];
    }

    public async Task<Employee?> FindByCodeAsync(string code, string[]? includes = null)
    {
        // Returns null when no employee has the code; the requested includes are loaded with the
        // match.
        return await Query(includes).FirstOrDefaultAsync(e => e.Code == code);
    }
}
