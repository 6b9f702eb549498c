/*
 * Repository for ActivityStatus that adds nothing to the base entity operations.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IActivityStatusRepository : IBaseEntityRepository<ActivityStatus>
{

}
