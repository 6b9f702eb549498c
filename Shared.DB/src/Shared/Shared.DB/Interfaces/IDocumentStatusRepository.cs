/*
 * Base operations for DocumentStatus, plus a lookup by code that returns DocumentStatus? when
 * nothing matches.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IDocumentStatusRepository : IBaseEntityRepository<DocumentStatus>
{
    Task<DocumentStatus?> FindByCodeAsync(string code, string[]? includes = null);
}
