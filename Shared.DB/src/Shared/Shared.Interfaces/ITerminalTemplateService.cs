/*
 * TerminalTemplate entity service that has only the IBaseEntityService operations.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface ITerminalTemplateService : IBaseEntityService<TerminalTemplate>
{

}
