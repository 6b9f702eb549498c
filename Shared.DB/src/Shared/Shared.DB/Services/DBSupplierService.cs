/*
 * Manages suppliers together with their laying house and product type child rows. Add and update
 * run one save routine inside a database transaction. It detaches the children, writes the
 * supplier, makes each child table match the incoming list by deleting, inserting and updating
 * rows, and then commits. The created or updated event is raised only after that succeeds.
 * Listing, paging and code lookups go to the supplier repository, and paging first clamps the
 * requested page into range.
 */
using Shared.Common;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DB.Interfaces;
using Shared.Events;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services
{
    public class DBSupplierService : DBBaseEntityService<Supplier>, ISupplierService
    {
        private readonly ISupplierRepository _supplierRepository;
        private readonly ISupplierLayingHouseRepository _supplierLayingHouseRepository;
        private readonly ISupplierProductTypeRepository _supplierProductTypeRepository;

        public DBSupplierService(AppDbContext dbContext, ISupplierRepository supplierRepository, ISupplierLayingHouseRepository supplierLayingHouseRepository, ISupplierProductTypeRepository supplierProductTypeRepository, IEntityEventStore entityEventStore) :
            base(dbContext, supplierRepository, entityEventStore)
        {
            _supplierRepository = supplierRepository;
            _supplierLayingHouseRepository = supplierLayingHouseRepository;
            _supplierProductTypeRepository = supplierProductTypeRepository;
        }

        public async Task<List<Supplier>> GetAllAsync(SupplierFilter? filter = null, string[]? includes = null, bool includeDeleted = false)
        {
            return await _supplierRepository.GetAllAsync(filter, includes, includeDeleted);
        }

        /// <summary>
        /// Counts items for the search text, then clamps the page. With 25 items and pageSize 10
        /// there are 3 pages, so -1 or 9 becomes 3 and 0 becomes 1. With no items, totalPages is
        /// forced to 1. A pageSize of 0 makes the decimal division throw DivideByZeroException.
        /// </summary>
        public async Task<PaginatedResult<Supplier>> GetPaginatedAsync(int pageNumber, int pageSize, string? search = null, SupplierFilter? filter = null, string[]? includes = null)
        {
            var totalItemCount = await _repository.GetCountAsync(search);
            var totalPages = (int)Math.Ceiling((decimal)totalItemCount / pageSize);
            if (totalPages <= 0) totalPages = 1;
            if (pageNumber == -1) pageNumber = totalPages;
            pageNumber = Math.Min(pageNumber, totalPages);
            if (pageNumber < 1) pageNumber = 1;

            var items = new List<Supplier>();
            try
            {
                items = await _supplierRepository.GetPaginatedAsync(pageNumber, pageSize, search, filter, includes);
            }
            catch (Exception ex)
            {
                // The failure is written to the console and rethrown unchanged, so callers still
                // see it.
                Console.WriteLine(ex);
                throw;
            }

            return new PaginatedResult<Supplier>
            {
                Items = items,
                TotalPages = totalPages,
                CurrentPage = pageNumber,
                PageSize = pageSize,
                TotalItems = totalItemCount
            };
        }

        public async Task<Supplier?> FindByCodeAsync(string code, string[]? includes = null)
        {
            return await _supplierRepository.FindByCodeAsync(code, includes);
        }

        /// <summary>
        /// Both public save methods share _saveAsync, which picks insert or update from Id. The
        /// event type therefore follows which method was called, not whether a row was actually
        /// created.
        /// </summary>
        public override async Task<Supplier?> AddAsync(Supplier supplier)
        {
            var result = await _saveAsync(supplier);
            await _entityEventStore.Raise(new EntityCreatedEvent<Supplier>(result));
            return result;
        }

        public override async Task<Supplier?> UpdateAsync(Supplier supplier)
        {
            var result = await _saveAsync(supplier);
            await _entityEventStore.Raise(new EntityUpdatedEvent<Supplier>(result));
            return result;
        }

        private async Task<Supplier?> _saveAsync(Supplier supplier)
        {
            ArgumentNullException.ThrowIfNull(supplier);

            // Only the foreign key is written: CountryId takes the Country's Id and the reference
            // is cleared. The caller's object comes back without its Country.
            if (supplier.Country != null)
            {
                supplier.CountryId = supplier.Country.Id;
                supplier.Country = null;
            }

            using var transaction = await _dbContext.Database.BeginTransactionAsync();
            try
            {
                // Extract sub-collections before saving (to avoid cascades)
                List<SupplierLayingHouse> supplierLayingHouses = supplier.SupplierLayingHouses ?? [];
                // A null collection becomes an empty list, which makes the sync below delete every
                // existing child row of that kind. The caller's supplier loses both collections
                // here.
                supplier.SupplierLayingHouses = null;

                List<SupplierProductType> supplierProductTypes = supplier.SupplierProductTypes ?? [];
                supplier.SupplierProductTypes = null;

                if (supplier.Id is null)
                {
                    supplier = await _supplierRepository.AddAsync(supplier);
                }
                else
                {
                    supplier = await _supplierRepository.UpdateAsync(supplier);
                }

                // Children are synced only after the supplier write, because the sync methods read
                // supplier.Id!.Value, which a new supplier gets from AddAsync.
                await SyncSupplierLayingHouses(supplier!, supplierLayingHouses);
                await SyncSupplierProductTypes(supplier!, supplierProductTypes);

                await transaction.CommitAsync();
                return supplier;
            }
            catch
            {
                // Any failure, including the duplicate checks in the sync methods, rolls back the
                // transaction and rethrows, so no event is raised.
                await transaction.RollbackAsync();
                throw;
            }
        }

        private async Task SyncSupplierLayingHouses(Supplier supplier, List<SupplierLayingHouse> supplierLayingHouses)
        {
            // Duplicates are rejected before any reads or writes. GroupBy also groups null codes,
            // so two rows without an EggProducerCode count as duplicates.
            if (supplierLayingHouses.GroupBy(ps => ps.EggProducerCode).Any(g => g.Count() > 1))
            {
                throw new InvalidOperationException("Cannot have duplicate EggProducerCode values for the same LayingHouse.");
            }

            var existingRecords = await _supplierLayingHouseRepository.GetBySupplierIdAsync(supplier.Id!.Value);

            var recordsToAdd = supplierLayingHouses.Where(ps => ps.Id is null).ToList();
            var recordsToUpdate = supplierLayingHouses.Where(ps => ps.Id is not null).ToList();
            // Existing rows whose Id is not among the incoming Ids are deleted. Stored Ids 1, 2, 3
            // with incoming rows Id 2 and one without Id delete 1 and 3, insert the new row, then
            // update 2. Deletes run first, then inserts, then updates.
            var recordsToRemove = existingRecords.ExceptBy(recordsToUpdate.Select(ps => ps.Id), ps => ps.Id).ToList();

            foreach (var record in recordsToRemove)
            {
                await _supplierLayingHouseRepository.DeleteAsync(record);
            }

            foreach (var record in recordsToAdd)
            {
                record.SupplierId = supplier.Id;
                await SaveSupplierLayingHouseAsync(record);
            }

            foreach (var record in recordsToUpdate)
            {
                // SupplierId is stamped on every incoming row, so a row whose Id belongs to
                // another supplier is moved to this one when updated.
                record.SupplierId = supplier.Id;
                await SaveSupplierLayingHouseAsync(record);
            }
        }

        /// <summary>
        /// Picks insert or update from Id alone. Called directly, it sets no SupplierId and opens
        /// no transaction of its own.
        /// </summary>
        public async Task SaveSupplierLayingHouseAsync(SupplierLayingHouse supplierLayingHouse)
        {
            if (supplierLayingHouse.Id is null)
            {
                await _supplierLayingHouseRepository.AddAsync(supplierLayingHouse);
            }
            else
            {
                await _supplierLayingHouseRepository.UpdateAsync(supplierLayingHouse);
            }
        }

        private async Task SyncSupplierProductTypes(Supplier supplier, List<SupplierProductType> supplierProductTypes)
        {
            // Follows the laying-house sync rule, keyed on ProductTypeId: each product type may
            // appear once per supplier, and the delete, insert and update steps below run in the
            // same order.
            if (supplierProductTypes.GroupBy(ps => ps.ProductTypeId).Any(g => g.Count() > 1))
            {
                throw new InvalidOperationException("Cannot have duplicate ProductTypeId values for the same SupplierProductType.");
            }

            var existingRecords = await _supplierProductTypeRepository.GetBySupplierIdAsync(supplier.Id!.Value);

            var recordsToAdd = supplierProductTypes.Where(ps => ps.Id is null).ToList();
            var recordsToUpdate = supplierProductTypes.Where(ps => ps.Id is not null).ToList();
            var recordsToRemove = existingRecords.ExceptBy(recordsToUpdate.Select(ps => ps.Id), ps => ps.Id).ToList();

            foreach (var record in recordsToRemove)
            {
                await _supplierProductTypeRepository.DeleteAsync(record);
            }

            foreach (var record in recordsToAdd)
            {
                record.SupplierId = supplier.Id;
                await SaveSupplierProductTypeAsync(record);
            }

            foreach (var record in recordsToUpdate)
            {
                record.SupplierId = supplier.Id;
                await SaveSupplierProductTypeAsync(record);
            }
        }

        /// <summary>
        /// Inserts when Id is null and otherwise updates, as for laying houses.
        /// </summary>
        public async Task SaveSupplierProductTypeAsync(SupplierProductType supplierProductType)
        {
            if (supplierProductType.Id is null)
            {
                await _supplierProductTypeRepository.AddAsync(supplierProductType);
            }
            else
            {
                await _supplierProductTypeRepository.UpdateAsync(supplierProductType);
            }
        }
    }
}
