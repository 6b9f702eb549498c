/*
 * A driver with a name and a code, optionally linked to an employee record and to a vehicle.
 */
namespace Shared.Data.Entities;

public class Driver : BaseDbEntity
{
    public Guid? EmployeeId { get; set; }
    public Employee? Employee { get; set; }
    public Guid? VehicleId { get; set; }
    public Vehicle? Vehicle { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
}
