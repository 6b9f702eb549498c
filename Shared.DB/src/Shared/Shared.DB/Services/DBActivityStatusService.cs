/*
 * Serves activity status records through the inherited base entity service, which forwards reads
 * to the repository and raises entity events after each add, update and delete.
 */
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Shared.Data.DbContexts;
using Shared.Interfaces;
using Shared.Events.Interfaces;

namespace Shared.DB.Services;

public class DBActivityStatusService : DBBaseEntityService<ActivityStatus>, IActivityStatusService
{
    public DBActivityStatusService(
        AppDbContext dbContext,
        IActivityStatusRepository activityStatusRepository,
        IEntityEventStore entityEventStore)
        : base(dbContext, activityStatusRepository, entityEventStore)
    {
    }
}
