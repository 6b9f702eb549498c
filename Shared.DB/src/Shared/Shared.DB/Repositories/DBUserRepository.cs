/*
 * User repository searching on Id and Username, with finders by Username and PinCode and a check
 * that a PinCode is already taken.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DBUserRepository : DBBaseEntityRepository<User>, IUserRepository
{
    public DBUserRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id, e => e.Username];
    }

    public async Task<User?> FindByUsernameAsync(string username, string[]? includes = null)
    {
        return await Query(includes).FirstOrDefaultAsync(e => e.Username == username);
    }

    public async Task<User?> FindByPinCodeAsync(string pinCode, string[]? includes = null)
    {
        return await Query(includes).FirstOrDefaultAsync(e => e.PinCode == pinCode);
    }

    public async Task<bool> PinCodeExistsAsync(string pinCode, Guid? userId)
    {
        // With userId set, that user's own row is ignored: if user A holds 1234, checking 1234 for
        // A gives false and for anyone else true; a null userId checks all users.
        return await Query().AnyAsync(u => u.PinCode == pinCode && u.Id != userId);
    }
}
