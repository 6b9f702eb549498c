/*
 * EggGraderProduct service that also lists the records of one EggGrader.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface IEggGraderProductService : IBaseEntityService<EggGraderProduct>
{
    Task<List<EggGraderProduct>> GetByEggGraderIdAsync(Guid eggGraderId, string[]? includes = null);
}
