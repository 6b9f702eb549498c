/*
 * Two ways to log in; each gives the user with a token, or null.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface IAuthService
{
    Task<(User User, string Token)?> Login(string username, string password);
    Task<(User User, string Token)?> LoginWithPinCode(string pinCode);
}
