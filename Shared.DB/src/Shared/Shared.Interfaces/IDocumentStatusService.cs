/*
 * DocumentStatus entity service with a nullable lookup by code.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface IDocumentStatusService : IBaseEntityService<DocumentStatus>
{
    Task<DocumentStatus?> FindByCodeAsync(string code, string[]? includes = null);
}
