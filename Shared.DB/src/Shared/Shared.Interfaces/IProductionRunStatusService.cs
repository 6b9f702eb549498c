/*
 * ProductionRunStatus entity service that has only the IBaseEntityService operations.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface IProductionRunStatusService : IBaseEntityService<ProductionRunStatus>
{

}
