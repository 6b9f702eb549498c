/*
 * EggDefect entity service that has only the IBaseEntityService operations.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface IEggDefectService : IBaseEntityService<EggDefect>
{

}
