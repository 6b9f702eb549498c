/*
 * Builds the stock tracking type service on the shared base entity service, with the context,
 * repository and event store. It keeps its own reference to the repository, and every other
 * behaviour comes from the base class.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services
{
    public class DBStockTrackingTypeService : DBBaseEntityService<StockTrackingType>, IStockTrackingTypeService
    {
        private readonly IStockTrackingTypeRepository _stockTrackingTypeRepository;

        public DBStockTrackingTypeService(AppDbContext dbContext, IStockTrackingTypeRepository stockTrackingTypeRepository, IEntityEventStore entityEventStore) :
            base(dbContext, stockTrackingTypeRepository, entityEventStore)
        {
            _stockTrackingTypeRepository = stockTrackingTypeRepository;
        }
    }
}
