/*
 * Vehicle repository searching on Id, LicensePlate and Model, plus a finder that returns the first
 * vehicle whose plate matches exactly, or null.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DBVehicleRepository : DBBaseEntityRepository<Vehicle>, IVehicleRepository
{
    public DBVehicleRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id, e => e.LicensePlate, e => e.Model];
    }

    public async Task<Vehicle?> FindByLicensePlateAsync(string licensePlate, string[]? includes = null)
    {
        return await Query(includes).FirstOrDefaultAsync(e => e.LicensePlate == licensePlate);
    }
}
