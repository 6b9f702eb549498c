/*
 * Company entity holding only an optional link to a Country.
 */
namespace Shared.Data.Entities;

public class Company : BaseDbEntity
{
    public Country? Country { get; set; }
    public Guid? CountryId { get; set; }
}
