namespace Shared.Data.Entities;

public class Customer : BaseDbEntity
{
    /// <summary>
    /// Inverse of CustomerAddress.Customer. It is null unless loaded.
    /// </summary>
    public List<CustomerAddress>? CustomerAddresses { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string VatNumber { get; set; } = string.Empty;
}
