/*
 * Saves Driver entities in a database transaction and announces each save through the entity event
 * store. AddAsync and UpdateAsync share _saveAsync, which flattens related objects to ids, inserts
 * or updates, and commits; the event follows only a successful commit.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Shared.Events;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services;

public class DBDriverService : DBBaseEntityService<Driver>, IDriverService
{
    private IDriverRepository _driverRepository;

    public DBDriverService(AppDbContext dbContext, IDriverRepository driverRepository, IEntityEventStore entityEventStore) : base(dbContext, driverRepository, entityEventStore)
    {
        _driverRepository = driverRepository;
    }

    #region Databaze

    public async Task<Driver?> FindByCodeAsync(string code, string[]? includes = null)
    {
        return await _driverRepository.FindByCodeAsync(code, includes);
    }

    #endregion

    #region Editace

    public override async Task<Driver> AddAsync(Driver driver)
    {
        Driver result = await _saveAsync(driver);

        await _entityEventStore.Raise(new EntityCreatedEvent<Driver>(result));

        return result;
    }

    public override async Task<Driver> UpdateAsync(Driver driver)
    {
        Driver result = await _saveAsync(driver);

        await _entityEventStore.Raise(new EntityUpdatedEvent<Driver>(result));

        return result;
    }

    private async Task<Driver> _saveAsync(Driver driver)
    {
        if(driver == null)
        {
            throw new ArgumentNullException(nameof(driver));
        }

        // Keeps only the foreign key: a driver carrying Employee with Id E leaves with EmployeeId
        // E and Employee null, so the object itself isn't saved with the driver; the caller's
        // instance is changed too.
        if(driver.Employee is not null)
        {
            driver.EmployeeId = driver.Employee.Id;
            driver.Employee = null;
        }

        if(driver.Vehicle is not null)
        {
            driver.VehicleId = driver.Vehicle.Id;
            driver.Vehicle = null;
        }

        using var transaction = await _dbContext.Database.BeginTransactionAsync();

        try
        {
            // A null Id means the driver is not yet stored, so it is inserted; any other value
            // updates.
            if(driver.Id == null)
            {
                driver = await _driverRepository.AddAsync(driver);
            }
            else
            {
                driver = await _driverRepository.UpdateAsync(driver);
            }

            // commit do DB
            await transaction.CommitAsync();

            return driver;
        }
        catch
        {
            // Rolls back, then rethrows, so the caller's event call is never reached.
            await transaction.RollbackAsync();
            throw;
        }
    }
    #endregion
}
