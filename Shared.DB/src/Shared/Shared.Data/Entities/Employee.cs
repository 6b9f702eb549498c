/*
 * Employee record with a name and a code, both empty by default.
 */
namespace Shared.Data.Entities;

public class Employee : BaseDbEntity
{
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
}
