/*
 * Declares ProductionRunSupplyStatus data access with only the base repository operations and none
 * of its own.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IProductionRunSupplyStatusRepository : IBaseEntityRepository<ProductionRunSupplyStatus>
{

}
