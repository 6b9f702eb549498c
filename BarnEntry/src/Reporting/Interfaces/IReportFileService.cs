/*
 * Contract for the local report-file store: the newest update time, and syncing a batch of files.
 */
using Shared.Data.Entities;

namespace Reporting.Interfaces;

public interface IReportFileService
{
    Task<DateTime?> GetLastUpdatedAt();
    Task<List<ReportFile>> SyncManyAsync(List<ReportFile> reportFiles);
}
