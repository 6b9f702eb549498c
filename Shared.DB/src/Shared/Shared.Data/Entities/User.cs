/*
 * A user with a username and nullable password and PIN code strings.
 */
namespace Shared.Data.Entities;

public class User : BaseDbEntity
{
    public string Username { get; set; } = string.Empty;
    public string? Password { get; set; }
    public string? PinCode { get; set; }
}
