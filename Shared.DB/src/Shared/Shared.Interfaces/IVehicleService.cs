/*
 * Vehicle entity service with a nullable lookup by license plate.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface IVehicleService : IBaseEntityService<Vehicle>
{
    Task<Vehicle?> FindByLicensePlateAsync(string licensePlate, string[]? includes = null);
}
