using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services;

public class DBLotSequenceCounterService(
    AppDbContext dbContext,
    ILotSequenceCounterRepository lotSequenceCounterRepository,
    IEntityEventStore entityEventStore
)
    : DBBaseEntityService<LotSequenceCounter>(dbContext, lotSequenceCounterRepository, entityEventStore),
        ILotSequenceCounterService
{
    private readonly ILotSequenceCounterRepository _lotSequenceCounterRepository = lotSequenceCounterRepository;

    /// <summary>
    ///     Gets the next sequence number for a given production date (handles concurrency with optimistic locking).
    ///     The counter resets daily, so each production date has its own counter row.
    /// </summary>
    public async Task<int> GetNextSequenceNumberAsync(Guid? seriesId, Guid? packingCenterLocationId,
        DateTime productionDate)
    {
        // Delay after attempt n is 2^min(n-1,6) ms: 1, 2, 4 … 32, then 64 ms from attempt 7. Fifty
        // failures wait about 63 + 44 × 64 = 2879 ms before the TimeoutException.
        const int maxRetries = 50;
        var attempt = 1;

        while (attempt <= maxRetries)
            try
            {
                var counter =
                    await _lotSequenceCounterRepository.FindByProductionDateAsync(productionDate);

                if (counter == null)
                {
                    // The first caller for a date gets 1, so the new row already stores 2 as the
                    // next number.
                    counter = new LotSequenceCounter
                        { SeriesId = seriesId, PackingCenterLocationId = packingCenterLocationId, ProductionDate = productionDate, NextNumber = 2, ConcurrencyVersion = 0 };
                    // If another caller inserts the same row first, this fails as a unique
                    // violation and the retry reads and increments the existing row.
                    counter = await _lotSequenceCounterRepository.AddAsync(counter);
                    return 1;
                }

                var sequenceNumber = counter.NextNumber;
                counter.NextNumber++;
                // A conflicting concurrent update surfaces as DbUpdateConcurrencyException, so
                // both callers can never return the same number.
                await _lotSequenceCounterRepository.UpdateAsync(counter);

                return sequenceNumber;
            }
            catch (DbUpdateConcurrencyException)
            {
                // Concurrency conflict - retry with exponential backoff
                await Task.Delay((int)Math.Pow(2, Math.Min(attempt - 1, 6)));
                attempt++;
            }
            catch (DbUpdateException ex) when (IsUniqueConstraintViolation(ex))
            {
                // Duplicate key - another insert happened concurrently, retry with backoff
                await Task.Delay((int)Math.Pow(2, Math.Min(attempt - 1, 6)));
                attempt++;
            }

        throw new TimeoutException("Could not allocate sequence number after multiple retries.");
    }

    /// <summary>
    ///     Checks if the exception is a unique constraint violation (SQL Server error 2601/2627 or SQLite error 19).
    /// </summary>
    private static bool IsUniqueConstraintViolation(DbUpdateException ex)
    {
        // Any other inner exception is not treated as a duplicate, so the DbUpdateException
        // escapes the retry loop.
        return ex.InnerException switch
        {
            SqlException sqlEx when sqlEx.Number is 2601 or 2627 => true,
            SqliteException sqliteEx when sqliteEx.SqliteErrorCode == 19 => true,
            _ => false
        };
    }
}
