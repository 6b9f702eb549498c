/*
 * Base operations for PackSpecMaterial, plus reading the materials of one pack spec level id.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IPackSpecMaterialRepository : IBaseEntityRepository<PackSpecMaterial>
{
    Task<List<PackSpecMaterial>> GetByPackSpecLevelIdAsync(Guid packSpecLevelId);
}
