/*
 * Saves an egg grader and its child collections (laying houses, equipment with per-equipment
 * consumables, and product mappings) as one database transaction, then raises a created or updated
 * event. AddAsync and UpdateAsync both call _saveAsync. It copies navigation ids into foreign-key
 * fields, detaches the child lists, saves the grader, and then syncs each list against the stored
 * rows. Each sync deletes stored rows whose ids are missing from the incoming list, inserts rows
 * without an id, and updates rows that have one. Any exception rolls back everything, so no event
 * is raised for a failed save.
 */
using Microsoft.EntityFrameworkCore.Storage;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Shared.Events;
using Shared.Events.Interfaces;
using Shared.Interfaces;
using System.Linq.Expressions;

namespace Shared.DB.Services
{
    /// <summary>
    /// Entity service for EggGrader that keeps the grader and all of its child rows consistent in a
    /// single save.
    /// </summary>
    public class DBEggGraderService : DBBaseEntityService<EggGrader>, IEggGraderService
    {
        /// <summary>
        /// The grader repository is also passed to the base constructor, so this field and the base
        /// class work through the same instance.
        /// </summary>
        private readonly IEggGraderRepository _eggGraderRepository;
        private readonly IEggGraderEquipmentRepository _eggGraderEquipmentRepository;
        private readonly IEggGraderEquipmentConsumableRepository _eggGraderEquipmentConsumableRepository;
        private readonly IEggGraderLayingHouseRepository _eggGraderLayingHouseRepository;
        private readonly IEggGraderProductMappingRepository _eggGraderProductMappingRepository;

        public DBEggGraderService(
            AppDbContext dbContext,
            IEggGraderRepository eggGraderRepository,
            IEggGraderEquipmentRepository eggGraderEquipmentRepository,
            IEggGraderEquipmentConsumableRepository eggGraderEquipmentConsumableRepository,
            IEggGraderLayingHouseRepository eggGraderLayingHouseRepository,
            IEggGraderProductMappingRepository eggGraderProductMappingRepository,
            IEntityEventStore entityEventStore)
            : base(dbContext, eggGraderRepository, entityEventStore)
        {
            _eggGraderRepository = eggGraderRepository;
            _eggGraderEquipmentRepository = eggGraderEquipmentRepository;
            _eggGraderEquipmentConsumableRepository = eggGraderEquipmentConsumableRepository;
            _eggGraderLayingHouseRepository = eggGraderLayingHouseRepository;
            _eggGraderProductMappingRepository = eggGraderProductMappingRepository;
        }

        public async Task<EggGrader?> FindByCodeAsync(string code, string[]? includes = null)
        {
            // Straight delegation; includes is passed through unchanged and defaults to null.
            return await _eggGraderRepository.FindByCodeAsync(code, includes);
        }

        public override async Task<EggGrader> AddAsync(EggGrader eggGrader)
        {
            // _saveAsync chooses insert or update from Id, not from which public method was
            // called, so the event type follows the method and not the database operation.
            var result = await _saveAsync(eggGrader);
            await _entityEventStore.Raise(new EntityCreatedEvent<EggGrader>(result));
            return result;
        }

        public override async Task<EggGrader> UpdateAsync(EggGrader eggGrader)
        {
            var result = await _saveAsync(eggGrader);
            await _entityEventStore.Raise(new EntityUpdatedEvent<EggGrader>(result));
            return result;
        }

        private async Task<EggGrader> _saveAsync(EggGrader eggGrader)
        {
            // Checked before any mutation, so a null argument never opens a transaction.
            if (eggGrader == null) { throw new ArgumentNullException(nameof(eggGrader)); }

            // Set navigation property IDs
            if (eggGrader.EggGraderType != null)
            {
                // The id is copied before the navigation is cleared, so only the foreign key goes
                // to the repository and the referenced type object is not saved along with the
                // grader.
                eggGrader.EggGraderTypeId = eggGrader.EggGraderType.Id;
                eggGrader.EggGraderType = null;
            }

            if (eggGrader.PackingCenterLocation != null)
            {
                eggGrader.PackingCenterLocationId = eggGrader.PackingCenterLocation.Id;
                eggGrader.PackingCenterLocation = null;
            }

            // Begin Transaction
            using var transaction = await _dbContext.Database.BeginTransactionAsync();
            try
            {
                // A null collection becomes an empty list, and the sync then deletes every stored
                // laying house. For example, with 3 stored rows and a null list, recordsToUpdate
                // is empty, ExceptBy removes nothing, and all 3 are deleted.
                var eggGraderLayingHouses = eggGrader.LayingHouses ?? new List<EggGraderLayingHouse>();
                eggGrader.LayingHouses = null;

                var eggGraderEquipments = eggGrader.EggGraderEquipments ?? new List<EggGraderEquipment>();
                eggGrader.EggGraderEquipments = null;
                
                var eggGraderProductMappings = eggGrader.EggGraderProductMappings ?? new List<EggGraderProductMapping>();
                eggGrader.EggGraderProductMappings = null;

                // The grader is reassigned from the repository result because the syncs below read
                // eggGrader.Id!.Value, so the saved entity must carry its id.
                if (!eggGrader.Id.HasValue)
                {
                    eggGrader = await _eggGraderRepository.AddAsync(eggGrader);
                }
                else
                {
                    eggGrader = await _eggGraderRepository.UpdateAsync(eggGrader);
                }

                // All three syncs run inside the open transaction, each after the grader row
                // exists, because every child row needs the grader id.
                await SyncEggGraderLayingHouses(eggGrader, eggGraderLayingHouses);
                await SyncEggGraderEquipments(eggGrader, eggGraderEquipments);
                await SyncEggGraderProductMappings(eggGrader, eggGraderProductMappings);

                // The commit happens only after every child sync succeeds, so a failure in any
                // collection leaves the grader unchanged as well.
                await transaction.CommitAsync();
                return eggGrader;
            }
            catch
            {
                // A bare throw rethrows the original exception with its stack after the rollback.
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Brings the stored laying houses for this grader in line with the incoming list, keyed by
        /// row Id, and rejects two rows that point at the same location.
        /// </summary>
        private async Task SyncEggGraderLayingHouses(EggGrader eggGrader, List<EggGraderLayingHouse> eggGraderLayingHouses)
        {
            // Flattens Location into LocationId first, so that a row given by navigation and a row
            // given by raw id are compared on the same key.
            foreach (var eggGraderLayingHouse in eggGraderLayingHouses.Where(ps => ps.Location != null))
            {
                eggGraderLayingHouse.LocationId = eggGraderLayingHouse.Location!.Id;
            }

            // Runs before any delete, so duplicates change nothing. Two rows with LocationId 5
            // throw here. Rows whose LocationId is null fall into one group, so two such rows also
            // count as duplicates.
            if (eggGraderLayingHouses.GroupBy(ps => ps.LocationId).Any(g => g.Count() > 1))
            {
                throw new InvalidOperationException("Cannot have duplicate LocationId values for the same EggGrader.");
            }

            var existingRecords = await _eggGraderLayingHouseRepository.GetByEggGraderIdAsync(eggGrader.Id!.Value);
            var recordsToAdd = eggGraderLayingHouses.Where(ps => ps.Id == null).ToList();
            var recordsToUpdate = eggGraderLayingHouses.Where(ps => ps.Id != null).ToList();
            // Example: stored ids {1,2,3} and incoming rows with Id 2 plus one with no Id. Rows 1
            // and 3 are deleted, the new row is added, and row 2 is updated. An incoming id that
            // is not stored still goes to UpdateAsync.
            var recordsToDelete = existingRecords.ExceptBy(recordsToUpdate.Select(ps => ps.Id), cps => cps.Id).ToList();

            foreach (var eggGraderLayingHouse in recordsToDelete)
            {
                await _eggGraderLayingHouseRepository.DeleteAsync(eggGraderLayingHouse);
            }

            foreach (var eggGraderLayingHouse in recordsToAdd)
            {
                // Setting the parent id here attaches new rows to a grader that may have been
                // created moments earlier in this transaction.
                eggGraderLayingHouse.EggGraderId = eggGrader.Id;
                await SaveEggGraderLayingHouseAsync(eggGraderLayingHouse);
            }

            foreach (var eggGraderLayingHouse in recordsToUpdate)
            {
                eggGraderLayingHouse.EggGraderId = eggGrader.Id;
                await SaveEggGraderLayingHouseAsync(eggGraderLayingHouse);
            }
        }

        /// <summary>
        /// Clears both navigations so only LocationId and EggGraderId are saved; the sync has
        /// already copied the location id.
        /// </summary>
        private async Task SaveEggGraderLayingHouseAsync(EggGraderLayingHouse eggGraderLayingHouse)
        {
            eggGraderLayingHouse.Location = null;
            eggGraderLayingHouse.EggGrader = null;

            if (!eggGraderLayingHouse.Id.HasValue)
            {
                await _eggGraderLayingHouseRepository.AddAsync(eggGraderLayingHouse);
            }
            else
            {
                await _eggGraderLayingHouseRepository.UpdateAsync(eggGraderLayingHouse);
            }
        }

        /// <summary>
        /// Same delete/add/update scheme as for laying houses, but with no duplicate check; each
        /// saved equipment then syncs its own consumables.
        /// </summary>
        private async Task SyncEggGraderEquipments(EggGrader eggGrader, List<EggGraderEquipment> eggGraderEquipments)
        {
            var existingRecords = await _eggGraderEquipmentRepository.GetByEggGraderIdAsync(eggGrader.Id!.Value);
            var recordsToAdd = eggGraderEquipments.Where(ps => ps.Id == null).ToList();
            var recordsToUpdate = eggGraderEquipments.Where(ps => ps.Id != null).ToList();
            var recordsToDelete = existingRecords.ExceptBy(recordsToUpdate.Select(ps => ps.Id), cps => cps.Id).ToList();

            foreach (var eggGraderEquipment in recordsToDelete)
            {
                await _eggGraderEquipmentRepository.DeleteAsync(eggGraderEquipment);
            }

            foreach (var eggGraderEquipment in recordsToAdd)
            {
                eggGraderEquipment.EggGraderId = eggGrader.Id;
                await SaveEggGraderEquipmentAsync(eggGraderEquipment);
            }

            foreach (var eggGraderEquipment in recordsToUpdate)
            {
                eggGraderEquipment.EggGraderId = eggGrader.Id;
                await SaveEggGraderEquipmentAsync(eggGraderEquipment);
            }
        }

        /// <summary>
        /// Detaches the consumables, saves the equipment, and then syncs the consumables. They come
        /// after the save because they need the equipment id.
        /// </summary>
        private async Task SaveEggGraderEquipmentAsync(EggGraderEquipment eggGraderEquipment)
        {
            eggGraderEquipment.EggGrader = null;

            var eggGraderEquipmentConsumables = eggGraderEquipment.EggGraderEquipmentConsumables ?? new List<EggGraderEquipmentConsumable>();
            // As with the grader's lists, a null consumables list becomes empty, so the sync
            // deletes every stored consumable of this equipment.
            eggGraderEquipment.EggGraderEquipmentConsumables = null;

            if (!eggGraderEquipment.Id.HasValue)
            {
                await _eggGraderEquipmentRepository.AddAsync(eggGraderEquipment);
            }
            else
            {
                await _eggGraderEquipmentRepository.UpdateAsync(eggGraderEquipment);
            }

            // SyncEggGraderEquipmentConsumables reads eggGraderEquipment.Id!.Value, and the add
            // result above is not used. The repository's AddAsync must therefore leave the
            // generated id on this same instance.
            await SyncEggGraderEquipmentConsumables(eggGraderEquipment, eggGraderEquipmentConsumables);
        }

        private async Task SyncEggGraderEquipmentConsumables(EggGraderEquipment eggGraderEquipment, List<EggGraderEquipmentConsumable> eggGraderEquipmentConsumables)
        {
            // Stored consumables are looked up by equipment id, so each equipment's list is
            // reconciled on its own.
            var existingRecords = await _eggGraderEquipmentConsumableRepository.GetByEggGraderEquipmentIdAsync(eggGraderEquipment.Id!.Value);
            var recordsToAdd = eggGraderEquipmentConsumables.Where(ps => ps.Id == null).ToList();
            var recordsToUpdate = eggGraderEquipmentConsumables.Where(ps => ps.Id != null).ToList();
            var recordsToDelete = existingRecords.ExceptBy(recordsToUpdate.Select(ps => ps.Id), cps => cps.Id).ToList();

            foreach (var eggGraderEquipmentConsumable in recordsToDelete)
            {
                await _eggGraderEquipmentConsumableRepository.DeleteAsync(eggGraderEquipmentConsumable);
            }

            foreach (var eggGraderEquipmentConsumable in recordsToAdd)
            {
                // New consumables take the id of the equipment just saved, which may itself be new
                // in this transaction.
                eggGraderEquipmentConsumable.EggGraderEquipmentId = eggGraderEquipment.Id;
                await SaveEggGraderEquipmentConsumableAsync(eggGraderEquipmentConsumable);
            }

            foreach (var eggGraderEquipmentConsumable in recordsToUpdate)
            {
                eggGraderEquipmentConsumable.EggGraderEquipmentId = eggGraderEquipment.Id;
                await SaveEggGraderEquipmentConsumableAsync(eggGraderEquipmentConsumable);
            }
        }

        /// <summary>
        /// Flattens Product and UOM into their id fields and clears the parent navigation, so only
        /// foreign keys are written.
        /// </summary>
        private async Task SaveEggGraderEquipmentConsumableAsync(EggGraderEquipmentConsumable eggGraderEquipmentConsumable)
        {
            eggGraderEquipmentConsumable.EggGraderEquipment = null;

            if (eggGraderEquipmentConsumable.Product != null)
            {
                eggGraderEquipmentConsumable.ProductId = eggGraderEquipmentConsumable.Product.Id;
                eggGraderEquipmentConsumable.Product = null;
            }

            if (eggGraderEquipmentConsumable.UOM != null)
            {
                eggGraderEquipmentConsumable.UOMId = eggGraderEquipmentConsumable.UOM.Id;
                eggGraderEquipmentConsumable.UOM = null;
            }

            if (!eggGraderEquipmentConsumable.Id.HasValue)
            {
                await _eggGraderEquipmentConsumableRepository.AddAsync(eggGraderEquipmentConsumable);
            }
            else
            {
                await _eggGraderEquipmentConsumableRepository.UpdateAsync(eggGraderEquipmentConsumable);
            }
        }

        /// <summary>
        /// Reconciles product mappings the same way, after rejecting two mappings for the same
        /// product.
        /// </summary>
        private async Task SyncEggGraderProductMappings(EggGrader eggGrader, List<EggGraderProductMapping> eggGraderProductMappings)
        {
            // The key is Product?.Id ?? ProductId because navigations are only flattened later, in
            // the save step. A row with Product.Id 7 and another with only ProductId 7 both get
            // key 7 and throw.
            if (eggGraderProductMappings.GroupBy(ps => ps.Product?.Id ?? ps.ProductId).Any(g => g.Count() > 1))
            {
                throw new InvalidOperationException("Cannot have duplicate ProductId values for the same EggGrader.");
            }

            var existingRecords = await _eggGraderProductMappingRepository.GetByEggGraderIdAsync(eggGrader.Id!.Value);
            var recordsToAdd = eggGraderProductMappings.Where(ps => ps.Id == null).ToList();
            var recordsToUpdate = eggGraderProductMappings.Where(ps => ps.Id != null).ToList();
            var recordsToDelete = existingRecords.ExceptBy(recordsToUpdate.Select(ps => ps.Id), cps => cps.Id).ToList();

            foreach (var eggGraderProductMapping in recordsToDelete)
            {
                await _eggGraderProductMappingRepository.DeleteAsync(eggGraderProductMapping);
            }

            foreach (var eggGraderProductMapping in recordsToAdd)
            {
                eggGraderProductMapping.EggGraderId = eggGrader.Id;
                await SaveEggGraderProductMappingAsync(eggGraderProductMapping);
            }

            foreach (var eggGraderProductMapping in recordsToUpdate)
            {
                eggGraderProductMapping.EggGraderId = eggGrader.Id;
                await SaveEggGraderProductMappingAsync(eggGraderProductMapping);
            }
        }

        /// <summary>
        /// Clears the grader navigation and flattens EggGraderProduct and Product into their ids
        /// before choosing insert or update by Id.
        /// </summary>
        private async Task SaveEggGraderProductMappingAsync(EggGraderProductMapping eggGraderProductMapping)
        {
            eggGraderProductMapping.EggGrader = null;

            if (eggGraderProductMapping.EggGraderProduct != null)
            {
                eggGraderProductMapping.EggGraderProductId = eggGraderProductMapping.EggGraderProduct.Id;
                eggGraderProductMapping.EggGraderProduct = null;
            }

            if (eggGraderProductMapping.Product != null)
            {
                eggGraderProductMapping.ProductId = eggGraderProductMapping.Product.Id;
                eggGraderProductMapping.Product = null;
            }

            if (!eggGraderProductMapping.Id.HasValue)
            {
                await _eggGraderProductMappingRepository.AddAsync(eggGraderProductMapping);
            }
            else
            {
                await _eggGraderProductMappingRepository.UpdateAsync(eggGraderProductMapping);
            }
        }
    }
}
