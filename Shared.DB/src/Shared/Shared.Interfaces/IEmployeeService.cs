/*
 * Employee entity service with a nullable lookup by code.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface IEmployeeService : IBaseEntityService<Employee>
{
    Task<Employee?> FindByCodeAsync(string code, string[]? includes = null);
}
