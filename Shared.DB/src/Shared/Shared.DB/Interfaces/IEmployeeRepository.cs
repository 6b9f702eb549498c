/*
 * Base operations for Employee, plus a lookup by code that returns Employee? when nothing matches.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IEmployeeRepository : IBaseEntityRepository<Employee>
{
    Task<Employee?> FindByCodeAsync(string code, string[]? includes = null);
}
