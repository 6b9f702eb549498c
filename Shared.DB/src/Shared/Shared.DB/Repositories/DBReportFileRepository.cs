/*
 * ReportFile repository with SearchFields set to Id and Name and no queries of its own.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DBReportFileRepository : DBBaseEntityRepository<ReportFile>, IReportFileRepository
{
    public DBReportFileRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [e => e.Id, e => e.Name];
    }
}
