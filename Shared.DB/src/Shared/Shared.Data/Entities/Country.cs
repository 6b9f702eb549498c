namespace Shared.Data.Entities;

/// <summary>
/// Referenced by carriers, companies, customer addresses and locations.
/// </summary>
public class Country : BaseDbEntity
{
    public string Name { get; set; } = string.Empty;
    public string Iso2 { get; set; } = string.Empty;
}
