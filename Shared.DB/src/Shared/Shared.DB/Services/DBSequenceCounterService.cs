/*
 * Hands out running numbers for SSCC and LPN identifiers, one counter row per scope. Each
 * allocator builds a lower-cased text scope key, hashes it with SHA-256 and looks the row up by
 * that hash. A missing row is inserted with 1 already taken, and an existing row has its next
 * number read and incremented. Concurrency conflicts and insert races on the same key are logged
 * and retried with a growing delay, up to 50 attempts, before a TimeoutException ends the call.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Data.Enums;
using Shared.DB.Interfaces;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services
{
    public class DBSequenceCounterService : DBBaseEntityService<SequenceCounter>, ISequenceCounterService
    {
        private readonly ILogger<DBSequenceCounterService> _logger;
        private readonly ISequenceCounterRepository _sequenceCounterRepository;

        public DBSequenceCounterService(AppDbContext dbContext, ILogger<DBSequenceCounterService> logger, ISequenceCounterRepository sequenceCounterRepository, IEntityEventStore entityEventStore) :
            base(dbContext, sequenceCounterRepository, entityEventStore)
        {
            _logger = logger;
            _sequenceCounterRepository = sequenceCounterRepository;
        }

        /// <summary>
        /// Returns the next SSCC serial for one company prefix and extension digit. A null prefix
        /// throws from Trim before any database work.
        /// </summary>
        public async Task<long> AllocateNextSsccNumberAsync(string gs1CompanyPrefix, int extensionDigit)
        {
            var scopeKey = BuildSsccScopeKey(gs1CompanyPrefix, extensionDigit);
            var scopeKeyHash = ComputeHash(scopeKey);
            const int maxAttempts = 50;

            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    // The row is fetched again on every attempt, so a retry works from what
                    // another caller has just written, or finds the row that won an insert race.
                    var counter = await _sequenceCounterRepository.FindByScopeKeyHashAsync(scopeKeyHash);

                    if (counter is null)
                    {
                        // On first use of a scope the row is stored with NextNumber 2 and the call
                        // returns 1, so no second round trip is needed.
                        counter = new SequenceCounter
                        {
                            SequenceScopeTypeCode = SequenceScopeTypeCode.Sscc,
                            ScopeKey = scopeKey,
                            ScopeKeyHash = scopeKeyHash,
                            Gs1CompanyPrefix = gs1CompanyPrefix,
                            ExtensionDigit = extensionDigit,
                            NextNumber = 2, // reserved 1 already
                            ConcurrencyVersion = 0
                        };

                        counter = await _sequenceCounterRepository.AddAsync(counter);
                        return 1;
                    }

                    // The value read is returned and the incremented value stored: NextNumber 7
                    // returns 7 and stores 8. If UpdateAsync throws a concurrency conflict,
                    // nothing is returned and the loop reads again.
                    var sequenceNumber = counter.NextNumber;
                    counter.NextNumber = sequenceNumber + 1;
                    await _sequenceCounterRepository.UpdateAsync(counter);

                    return sequenceNumber;
                }
                catch (DbUpdateConcurrencyException ex)
                {
                    _logger.LogDebug(ex, "Concurrency conflict allocating SSCC for {ScopeKey} (attempt {Attempt})", scopeKey, attempt);
                }
                catch (DbUpdateException ex) when (IsUniqueConstraintViolation(ex))
                {
                    // Two first-use transactions raced to insert the same scope key — exactly one wins.
                    _logger.LogDebug(ex, "Unique-constraint race inserting counter for {ScopeKey} (attempt {Attempt})", scopeKey, attempt);
                }
                // The delay in milliseconds doubles from 1 and is capped at 64 from the seventh
                // attempt (1, 2, 4, 8, 16, 32, then 64). It also runs after the fiftieth failure,
                // so a call that gives up has waited about 2.9 seconds in total.
                await Task.Delay((int)Math.Pow(2, Math.Min(attempt - 1, 6)));
            }
            throw new TimeoutException("Could not allocate sequence number after multiple retries.");
        }

        /// <summary>
        /// Uses the same scheme as the SSCC allocator, scoped by series, destination location and
        /// calendar day. Any time on one day shares a counter, because the key keeps only the date
        /// part and the stored Date is date.Date. Key building reads series.Id and
        /// destinationLocation.Id directly, so both must be non-null.
        /// </summary>
        public async Task<long> AllocateNextLpnNumberAsync(Series series, Location destinationLocation, DateTime date)
        {
            var scopeKey = BuildLpnScopeKey(series, destinationLocation, date);
            var scopeKeyHash = ComputeHash(scopeKey);
            const int maxAttempts = 50;

            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    var counter = await _sequenceCounterRepository.FindByScopeKeyHashAsync(scopeKeyHash);

                    if (counter is null)
                    {
                        counter = new SequenceCounter
                        {
                            SequenceScopeTypeCode = SequenceScopeTypeCode.Lpn,
                            ScopeKey = scopeKey,
                            ScopeKeyHash = scopeKeyHash,
                            SeriesId = series?.Id,
                            DestinationLocationId = destinationLocation?.Id,
                            Date = date.Date,
                            NextNumber = 2, // reserved 1
                            ConcurrencyVersion = 0
                        };

                        counter = await _sequenceCounterRepository.AddAsync(counter);
                        return 1;
                    }

                    var sequenceNumber = counter.NextNumber;
                    counter.NextNumber = sequenceNumber + 1;
                    await _sequenceCounterRepository.UpdateAsync(counter);

                    return sequenceNumber;
                }
                catch (DbUpdateConcurrencyException ex)
                {
                    _logger.LogDebug(ex, "Concurrency conflict allocating LPN for {ScopeKey} (attempt {Attempt})", scopeKey, attempt);
                }
                catch (DbUpdateException ex) when (IsUniqueConstraintViolation(ex))
                {
                    // Two first-use transactions raced to insert the same scope key — exactly one wins.
                    _logger.LogDebug(ex, "Unique-constraint race inserting counter for {ScopeKey} (attempt {Attempt})", scopeKey, attempt);
                }
                await Task.Delay((int)Math.Pow(2, Math.Min(attempt - 1, 6)));
            }
            throw new TimeoutException("Could not allocate sequence number after multiple retries.");
        }

        private static string BuildSsccScopeKey(string gs1CompanyPrefix, int extensionDigit)
        {
            // For prefix " 0614141 " and digit 3 the key is "sscc|gs1:0614141|ext:3". Lower-casing
            // makes letter case in the prefix irrelevant.
            return $"sscc|gs1:{gs1CompanyPrefix.Trim()}|ext:{extensionDigit}".ToLowerInvariant();
        }

        private static string BuildLpnScopeKey(Series series, Location destinationLocation, DateTime date)
        {
            // The invariant culture fixes the yyyy-MM-dd text whatever the thread culture, so one
            // day always yields the same key and hash.
            var dateText = date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            return $"lpn|ser:{series.Id}|loc:{destinationLocation.Id}|date:{dateText}".ToLowerInvariant();
        }

        private static byte[] ComputeHash(string s)
        {
            // Returns the 32-byte SHA-256 digest of the UTF-8 key, a fixed-length value used for
            // lookup and storage.
            using (var sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(s));
        }

        /// <summary>
        /// True when the exception wraps a DB-level unique-constraint violation.
        /// Two genuinely-first allocations can race to insert a counter row under the same
        /// ScopeKeyHash; the loser is treated as an optimistic conflict (retry, where its
        /// subsequent lookup then finds the winner's row) rather than a hard failure.
        /// 2627/2601 = SQL Server; 19 = SQLite constraint violation.
        /// </summary>
        private static bool IsUniqueConstraintViolation(DbUpdateException ex)
        {
            // Any other inner exception, or none, yields false, so the catch filter does not match
            // and the DbUpdateException leaves the retry loop at once.
            return ex.InnerException switch
            {
                SqlException sqlException => sqlException.Number is 2601 or 2627,
                SqliteException sqliteException => sqliteException.SqliteErrorCode == 19,
                _ => false,
            };
        }
    }
}
