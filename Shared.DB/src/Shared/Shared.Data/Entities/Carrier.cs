/*
 * Carrier entity holding Name, Gln, Code and VatNumber strings, which default to empty rather than
 * null, and two independent Country links.
 */
namespace Shared.Data.Entities;

public class Carrier : BaseDbEntity
{
    public Guid? CountryId { get; set; }
    public Country? Country { get; set; }
    public Guid? AddressCountryId { get; set; }
    public Country? AddressCountry { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Gln { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string VatNumber { get; set; } = string.Empty;
}
