/*
 * Base operations for PackSpecOperationType, plus reading the entries of one pack spec id.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IPackSpecOperationTypeRepository : IBaseEntityRepository<PackSpecOperationType>
{
    Task<List<PackSpecOperationType>> GetByPackSpecIdAsync(Guid packSpecId);
}
