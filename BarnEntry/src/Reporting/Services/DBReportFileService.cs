using Reporting.Interfaces;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Shared.DB.Services;
using Shared.Events.Interfaces;

namespace Reporting.Services;

/// <summary>Keeps the report files (a name and its data) in the local database.</summary>
public class DBReportFileService(
    AppDbContext dbContext,
    IReportFileRepository reportFileRepository,
    IEntityEventStore entityEventStore
) : DBBaseEntityService<ReportFile>(dbContext, reportFileRepository, entityEventStore), IReportFileService
{
    /// <summary>
    /// This only passes through to the repository. SyncManyAsync is not declared here and comes
    /// from the DBBaseEntityService base.
    /// </summary>
    public async Task<DateTime?> GetLastUpdatedAt()
    {
        return await _repository.GetLastUpdatedAt();
    }
}
