/*
 * Allocates the next SSCC number by company prefix and extension digit, and the next LPN number by
 * series, location and date.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface ISequenceCounterService : IBaseEntityService<SequenceCounter>
{
    Task<long> AllocateNextSsccNumberAsync(string gs1CompanyPrefix, int extensionDigit);
    Task<long> AllocateNextLpnNumberAsync(Series series, Location destinationLocation, DateTime date);
}
