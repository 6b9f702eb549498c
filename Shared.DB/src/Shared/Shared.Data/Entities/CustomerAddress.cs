namespace Shared.Data.Entities;

/// <summary>
/// Beyond the base columns, only customer and country links.
/// </summary>
public class CustomerAddress : BaseDbEntity
{
    public Guid? CustomerId { get; set; }
    public Customer? Customer { get; set; }
    public Guid? CountryId { get; set; }
    public Country? Country { get; set; }
}
