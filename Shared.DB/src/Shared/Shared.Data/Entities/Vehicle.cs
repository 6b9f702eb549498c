/*
 * A vehicle with a model and a license plate string.
 */
namespace Shared.Data.Entities;

public class Vehicle : BaseDbEntity
{
    public string Model { get; set; } = string.Empty;
    public string LicensePlate { get; set; } = string.Empty;
}
