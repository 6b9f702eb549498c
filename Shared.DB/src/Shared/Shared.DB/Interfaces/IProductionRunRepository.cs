/*
 * Declares ProductionRun data access: the base operations, the unfinished run for one egg grader
 * id, and all unfinished runs.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IProductionRunRepository : IBaseEntityRepository<ProductionRun>
{
    Task<ProductionRun?> FindUnfinishedByEggGraderIdAsync(Guid eggGraderId, string[]? includes = null);
    Task<List<ProductionRun>> GetUnfinishedAsync(string[]? includes = null);
}
