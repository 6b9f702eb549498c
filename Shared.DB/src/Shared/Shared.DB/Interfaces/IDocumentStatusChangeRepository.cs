/*
 * Repository for DocumentStatusChange that adds nothing to the base entity operations.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IDocumentStatusChangeRepository : IBaseEntityRepository<DocumentStatusChange>
{

}
