/*
 * User lookups by username or pin code, plus a pin code existence check that takes an optional
 * user id.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface IUserService : IBaseEntityService<User>
{
    Task<User?> FindByUsernameAsync(string username, string[]? includes = null);
    Task<User?> FindByPinCodeAsync(string pinCode, string[]? includes = null);
    Task<bool> PinCodeExistsAsync(string pinCode, Guid? userId);
}
