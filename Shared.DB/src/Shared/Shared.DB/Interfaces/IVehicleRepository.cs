/*
 * Declares Vehicle data access: the base repository operations plus a lookup by license plate with
 * optional include paths.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IVehicleRepository : IBaseEntityRepository<Vehicle>
{
    Task<Vehicle?> FindByLicensePlateAsync(string licensePlate, string[]? includes = null);
}
