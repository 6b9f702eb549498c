/*
 * Saves a product and all of its dependent records in one database transaction, and answers
 * product lookups and paged listings by forwarding them to the product repository. AddAsync and
 * UpdateAsync both go through InternalSaveAsync. It turns referenced objects into foreign key ids,
 * detaches seven child collections, writes the product row, then runs one Sync method per
 * collection in a fixed order and commits. Each Sync method deletes stored rows missing from the
 * incoming list, adds entries without an Id and updates entries with one. BOMs and packagings
 * repeat this for their lines, and the event is raised after commit.
 */
using Microsoft.EntityFrameworkCore.Storage;
using Shared.Events;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services
{
    /// <summary>
    /// Generic entity service for products, with AddAsync and UpdateAsync overridden so the whole
    /// child graph is written together. _dbContext and _entityEventStore are not declared here and
    /// come from the base class, which also receives the product repository.
    /// </summary>
    public class DBProductService: DBBaseEntityService<Data.Entities.Product>, IProductService
    {
        /// <summary>
        /// One repository per kind of dependent record. Each is used only by its matching Sync/Save
        /// pair below. The BOM line repository is reached only through SaveBOMAsync, and the
        /// packaging line repository only through SaveProductPackagingAsync.
        /// </summary>
        private readonly Interfaces.IBOMRepository _bomRepository;
        private readonly Interfaces.IBOMLineRepository _bomLineRepository;
        private readonly Interfaces.IPackSpecProductRepository _packSpecProductRepository;
        /// <summary>
        /// The same instance is passed to the base constructor. It is also kept here with its
        /// product-specific interface type, which the lookup, paging and save methods call
        /// directly.
        /// </summary>
        private readonly Interfaces.IProductRepository _productRepository;
        private readonly Interfaces.IProductEggSizeMappingRepository _productEggSizeMappingRepository;
        private readonly Interfaces.IProductHandlingUnitTypeMappingRepository _productHandlingUnitTypeMappingRepository;
        private readonly Interfaces.IProductPackagingRepository _productPackagingRepository;
        private readonly Interfaces.IProductPackagingLineRepository _productPackagingLineRepository;
        private readonly Interfaces.IProductSupplierRepository _productSupplierRepository;
        private readonly Interfaces.IProductUomRepository _productUomRepository;

        /// <summary>
        /// Stores each repository as given. The product repository and event store are also handed
        /// to the base class along with the context, and the base class later supplies them as
        /// _dbContext and _entityEventStore.
        /// </summary>
        public DBProductService(
            Data.DbContexts.AppDbContext dbContext,
            Interfaces.IBOMRepository bomRepository,
            Interfaces.IBOMLineRepository bomLineRepository,
            Interfaces.IPackSpecProductRepository packSpecProductRepository,
            Interfaces.IProductRepository productRepository,
            Interfaces.IProductEggSizeMappingRepository productEggSizeMappingRepository,
            Interfaces.IProductHandlingUnitTypeMappingRepository productHandlingUnitTypeMappingRepository,
            Interfaces.IProductPackagingRepository productPackagingRepository,
            Interfaces.IProductPackagingLineRepository productPackagingLineRepository,
            Interfaces.IProductSupplierRepository productSupplierRepository,
            Interfaces.IProductUomRepository productUomRepository,
            IEntityEventStore entityEventStore)
            : base(dbContext, productRepository, entityEventStore)
        {
            _bomRepository = bomRepository;
            _bomLineRepository = bomLineRepository;
            _packSpecProductRepository = packSpecProductRepository;
            _productRepository = productRepository;
            _productEggSizeMappingRepository = productEggSizeMappingRepository;
            _productHandlingUnitTypeMappingRepository = productHandlingUnitTypeMappingRepository;
            _productPackagingRepository = productPackagingRepository;
            _productPackagingLineRepository = productPackagingLineRepository;
            _productSupplierRepository = productSupplierRepository;
            _productUomRepository = productUomRepository;
        }

        /// <summary>
        /// The lookup methods below forward their arguments unchanged to the product repository and
        /// return its result as is. They add no checks of their own, so null or empty arguments are
        /// handled however the repository handles them.
        /// </summary>
        public async Task<Data.Entities.Product?> FindByReferenceAsync(string reference, string[]? includes = null)
        {
            return await _productRepository.FindByReferenceAsync(reference, includes);
        }

        public async Task<Data.Entities.Product?> FindByBarcodeAsync(string barcode, string[]? includes = null)
        {
            return await _productRepository.FindByBarcodeAsync(barcode, includes);
        }

        public async Task<Data.Entities.Product?> FindBySupplierReferenceAsync(Guid supplierId, string reference, string[]? includes = null)
        {
            return await _productRepository.FindBySupplierReferenceAsync(supplierId, reference, includes);
        }

        public async Task<Data.Entities.Product?> FindBySupplierGTINAsync(Guid supplierId, string gtin, string[]? includes = null)
        {
            return await _productRepository.FindBySupplierGTINAsync(supplierId, gtin, includes);
        }

        public async Task<Data.Entities.Product?> FindByPackagingGTINAsync(string gtin, string[]? includes = null)
        {
            return await _productRepository.FindByPackagingGTINAsync(gtin, includes);
        }

        public async Task<List<Data.Entities.Product>> GetOfTypeAsync(Guid productTypeId, string[]? includes = null)
        {
            return await _productRepository.GetOfTypeAsync(productTypeId, includes);
        }

        /// <summary>
        /// Because includes is a params array, callers can list include names inline after the
        /// filter instead of building an array. Both a missing filter and a missing includes list
        /// are forwarded as given.
        /// </summary>
        public async Task<List<Data.Entities.Product>> GetAllAsync(Data.Filters.ProductFilter? filter = null, params string[]? includes)
        {
            return await _productRepository.GetAllAsync(filter, includes);
        }

        /// <summary>
        /// Builds one page of products plus paging totals. It first counts the matches, then
        /// corrects the requested page number against that count, and only then asks the repository
        /// for that page's items.
        /// </summary>
        public async Task<Common.PaginatedResult<Data.Entities.Product>> GetPaginatedAsync(int pageNumber, int pageSize,
            string? search = null, Data.Filters.ProductFilter? filter = null, string[]? includeProperties = null)
        {
            // The count uses the same search and filter as the item query, so the total pages
            // always refer to the same set of products as the returned items.
            int totalItemCount = await _productRepository.GetCountAsync(search, filter);

            // The count is converted to decimal so the division keeps its fraction before rounding
            // up. For example, 45 items with pageSize 20 gives 2.25, which rounds up to 3 pages. A
            // pageSize of zero makes this decimal division throw.
            int totalPages = (int)Math.Ceiling((decimal)totalItemCount / pageSize);
            // With no matching items the ceiling is 0. Forcing it to 1 means an empty result still
            // reports one page, and page 1 is always a valid target.
            if (totalPages <= 0)
            {
                totalPages = 1;
            }

            // -1 is a request for the last page. With 3 pages, -1 becomes 3 before the clamping
            // below.
            if (pageNumber == -1)
            {
                pageNumber = totalPages;
            }

            // A page number past the end is pulled back to the last page, for example 7 becomes 3.
            // A page number of zero or any other negative value besides -1 ends up as page 1.
            pageNumber = Math.Min(pageNumber, totalPages);
            if (pageNumber < 1)
            {
                pageNumber = 1;
            }

            // Starts as an empty list so items is always assigned before the result is built.
            List<Data.Entities.Product> items = new List<Data.Entities.Product>();
            try
            {
                items = await _productRepository
                    .GetPaginatedAsync(pageNumber, pageSize, search, filter, includeProperties);
            }
            catch (Exception e)
            {
                // Writes the exception to the console and rethrows it with its original stack, so
                // callers still receive the failure and no partial result is returned.
                Console.WriteLine(e);
                throw;
            }
            
            // CurrentPage reports the corrected page number, not the one the caller asked for, so
            // a caller asking for page 7 of 3 sees 3.
            return new Common.PaginatedResult<Data.Entities.Product>
            {
                Items = items,
                TotalPages = totalPages,
                CurrentPage = pageNumber,
                PageSize = pageSize,
                TotalItems = totalItemCount
            };
        }

        /// <summary>
        /// Saves through InternalSaveAsync and raises a created event only after that method has
        /// committed. If raising the event throws, the product and its children stay saved. Whether
        /// the product is inserted or updated is decided by its Id inside InternalSaveAsync, not by
        /// this method.
        /// </summary>
        public override async Task<Data.Entities.Product> AddAsync(Data.Entities.Product product)
        {
            var savedProduct = await InternalSaveAsync(product);

            await _entityEventStore.Raise(new EntityCreatedEvent<Data.Entities.Product>(savedProduct));

            return savedProduct;
        }

        /// <summary>
        /// Same as AddAsync but raises an updated event. A product passed here without an Id is
        /// still inserted by InternalSaveAsync, and still raises an updated event.
        /// </summary>
        public override async Task<Data.Entities.Product> UpdateAsync(Data.Entities.Product product)
        {
            var savedProduct = await InternalSaveAsync(product);

            await _entityEventStore.Raise(new EntityUpdatedEvent<Data.Entities.Product>(savedProduct));

            return savedProduct;
        }

        /// <summary>
        /// Normalises the product, checks its required keys and then writes it with all child
        /// collections inside one transaction. The product is saved before its children because
        /// every Sync method needs product.Id. The entity returned by the repository replaces the
        /// argument, so callers get that instance and not the one they passed.
        /// </summary>
        private async Task<Data.Entities.Product> InternalSaveAsync(Data.Entities.Product product)
        {
            // A null product fails here, before any transaction is opened or any property is
            // changed.
            ArgumentNullException.ThrowIfNull(product, nameof(product));

            // Each reference block copies the referenced object's Id into its foreign key and then
            // clears the object. This way the repository receives only key values and no attached
            // referenced objects. When only the Id was set, the existing key value is kept
            // unchanged.
            if (product.ActivityStatus is not null)
            {
                product.ActivityStatusId = product.ActivityStatus.Id;
                product.ActivityStatus = null;
            }
            if (product.DefaultPurchaseUOM is not null)
            {
                product.DefaultPurchaseUOMId = product.DefaultPurchaseUOM.Id;
                product.DefaultPurchaseUOM = null;
            }
            if (product.DefaultSalesUOM is not null)
            {
                product.DefaultSalesUOMId = product.DefaultSalesUOM.Id;
                product.DefaultSalesUOM = null;
            }
            if (product.EggDefect is not null)
            {
                product.EggDefectId = product.EggDefect.Id;
                product.EggDefect = null;
            }
            if (product.EggGrade is not null)
            {
                product.EggGradeId = product.EggGrade.Id;
                product.EggGrade = null;
            }
            if (product.EggProductionSystem is not null)
            {
                product.EggProductionSystemId = product.EggProductionSystem.Id;
                product.EggProductionSystem = null;
            }
            if (product.EggSize is not null)
            {
                product.EggSizeId = product.EggSize.Id;
                product.EggSize = null;
            }
            if (product.ProductType is not null)
            {
                product.ProductTypeId = product.ProductType.Id;
                product.ProductType = null;
            }
            if (product.UOM is not null)
            {
                product.UOMId = product.UOM.Id;
                product.UOM = null;
            }
            if (product.StockTrackingType is not null)
            {
                product.StockTrackingTypeId = product.StockTrackingType.Id;
                product.StockTrackingType = null;
            }

            // The required keys are checked after the copying above, so either the referenced
            // object or its Id satisfies the check. The exception message is just the property
            // name. These checks happen before the transaction begins, so no write is attempted.
            if (!product.ActivityStatusId.HasValue)
            {
                throw new ArgumentException(nameof(product.ActivityStatusId));
            }

            if (!product.ProductTypeId.HasValue)
            {
                throw new ArgumentException(nameof(product.ProductTypeId));
            }

            if (!product.UOMId.HasValue)
            {
                throw new ArgumentException(nameof(product.UOMId));
            }

            using IDbContextTransaction transaction = await _dbContext.Database.BeginTransactionAsync();
            // Everything from detaching the collections to the last child sync sits inside this
            // try. Any failure, including validation errors thrown by the Save helpers, rolls back
            // the whole product save.
            try
            {
                // Each collection is taken off the product before the product write, so the
                // repository gets the product alone. A null collection becomes an empty list, and
                // the Sync method then deletes every stored row of that kind for this product.
                List<Data.Entities.ProductSupplier> productSuppliers = product.ProductSuppliers ?? [];    
                product.ProductSuppliers = null;

                List<Data.Entities.ProductUom> productUoms = product.ProductUoms ?? [];
                product.ProductUoms = null;

                List<Data.Entities.BOM> boms = product.BOMs ?? [];
                product.BOMs = null;

                List<Data.Entities.ProductHandlingUnitTypeMapping> productHandlingUnitTypeMappings = product.ProductHandlingUnitTypeMappings ?? [];
                product.ProductHandlingUnitTypeMappings = null;

                List<Data.Entities.ProductEggSizeMapping> productEggSizeMappings = product.ProductEggSizeMappings ?? [];
                product.ProductEggSizeMappings = null;

                List<Data.Entities.ProductPackaging> productPackagings = product.ProductPackagings ?? [];
                product.ProductPackagings = null;

                List<Data.Entities.PackSpecProduct> packSpecProducts = product.PackSpecProducts ?? [];
                product.PackSpecProducts = null;

                // A missing Id means a new product, and otherwise the row is updated. The Sync
                // calls below rely on the returned product carrying its Id, and they dereference
                // it with a null-forgiving operator.
                if (!product.Id.HasValue)
                {
                    product = await _productRepository.AddAsync(product);
                }
                else
                {
                    product = await _productRepository.UpdateAsync(product);
                }

                // The collections are synced one after another in this fixed order, each finishing
                // before the next begins. A failure in any one stops the remaining ones and
                // reaches the rollback below.
                await SyncProductSuppliers(product, productSuppliers);
                await SyncProductUoms(product, productUoms);
                await SyncBoms(product, boms);
                await SyncProductHandlingUnitTypeMappings(product, productHandlingUnitTypeMappings);
                await SyncProductEggSizeMappings(product, productEggSizeMappings);
                await SyncProductPackagings(product, productPackagings);
                await SyncPackSpecProducts(product, packSpecProducts);

                // The commit happens only after all seven collections have synced, so the product
                // and its children become visible together or not at all.
                await transaction.CommitAsync();

                return product;
            }
            catch
            {
                // Rolls back and rethrows the original exception. AddAsync and UpdateAsync
                // therefore raise no event for a failed save.
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Replaces the product's stored supplier links with the given list. It first resolves
        /// supplier ids and rejects duplicates, then deletes, adds and updates rows against what is
        /// currently stored.
        /// </summary>
        private async Task SyncProductSuppliers(Data.Entities.Product product, List<Data.Entities.ProductSupplier> productSuppliers)
        {
            // The supplier id is copied from the supplier object before the duplicate check, so
            // entries given only by object are compared on the same key as entries given by id.
            foreach (Data.Entities.ProductSupplier record in productSuppliers.Where(ps => ps.Supplier is not null))
            {
                record.SupplierId = record.Supplier!.Id;
            }

            // Two entries for the same supplier fail the whole save. Entries with a null
            // SupplierId group together, so two of them also fail here.
            if (productSuppliers.GroupBy(ps => ps.SupplierId).Any(g => g.Count() > 1))
            {
                throw new InvalidOperationException("Cannot have duplicate SupplierId values for the same product.");
            }

            List<Data.Entities.ProductSupplier> currentProductSuppliers = await _productSupplierRepository.GetAllOfProductAsync(product.Id!.Value);

            List<Data.Entities.ProductSupplier> recordsToAdd = productSuppliers
                .Where(ps => !ps.Id.HasValue)
                .ToList();

            List<Data.Entities.ProductSupplier> recordsToUpdate = productSuppliers
                .Where(ps => ps.Id.HasValue)
                .ToList();

            // Stored rows whose Id is not among the incoming entries that have an Id are deleted.
            // For example, stored {A, B, C} with incoming {B, new} deletes A and C, updates B and
            // adds the new entry.
            List<Data.Entities.ProductSupplier> recordsToDelete = currentProductSuppliers
                .ExceptBy(
                    recordsToUpdate.Select(ps => ps.Id),
                    cps => cps.Id
                )
                .ToList();

            // Deletions run before additions and updates, so a removed row is already gone when
            // the new rows are written.
            foreach (Data.Entities.ProductSupplier record in recordsToDelete)
            {
                await _productSupplierRepository.DeleteAsync(record);
            }

            foreach (Data.Entities.ProductSupplier record in recordsToAdd)
            {
                // ProductId is set on both new and updated entries, so every saved entry points at
                // this product, whatever it held before.
                record.ProductId = product.Id;
                await SaveProductSupplierAsync(record);
            }

            foreach (Data.Entities.ProductSupplier record in recordsToUpdate)
            {
                record.ProductId = product.Id;
                await SaveProductSupplierAsync(record);
            }
        }

        /// <summary>
        /// Clears both references before writing. SupplierId was already copied from the supplier
        /// object in SyncProductSuppliers, so clearing Supplier here loses no key. The repository
        /// result is returned but not used by the caller.
        /// </summary>
        private async Task<Data.Entities.ProductSupplier> SaveProductSupplierAsync(Data.Entities.ProductSupplier productSupplier)
        {
            productSupplier.Product = null;
            productSupplier.Supplier = null;

            if (!productSupplier.Id.HasValue)
            {
                productSupplier = await _productSupplierRepository.AddAsync(productSupplier);
            }
            else
            {
                productSupplier = await _productSupplierRepository.UpdateAsync(productSupplier);
            }

            return productSupplier;
        }

        /// <summary>
        /// Same delete/add/update comparison as the supplier sync, but without a duplicate check.
        /// Two unit entries with identical values are both saved.
        /// </summary>
        private async Task SyncProductUoms(Data.Entities.Product product, List<Data.Entities.ProductUom> productUoms)
        {
            List<Data.Entities.ProductUom> currentProductUoms = await _productUomRepository.GetByProductIdAsync(product.Id!.Value);

            List<Data.Entities.ProductUom> recordsToAdd = productUoms
                .Where(ps => !ps.Id.HasValue)
                .ToList();

            List<Data.Entities.ProductUom> recordsToUpdate = productUoms
                .Where(ps => ps.Id.HasValue)
                .ToList();

            List<Data.Entities.ProductUom> recordsToDelete = currentProductUoms
                .ExceptBy(
                    recordsToUpdate.Select(ps => ps.Id),
                    cps => cps.Id
                )
                .ToList();

            foreach (Data.Entities.ProductUom record in recordsToDelete)
            {
                await _productUomRepository.DeleteAsync(record);
            }

            foreach (Data.Entities.ProductUom record in recordsToAdd)
            {
                record.ProductId = product.Id;
                await SaveProductUomAsync(record);
            }

            foreach (Data.Entities.ProductUom record in recordsToUpdate)
            {
                record.ProductId = product.Id;
                await SaveProductUomAsync(record);
            }
        }

        /// <summary>
        /// Copies the UOM object's Id into UOMId when it is present. UOMId is not required here, so
        /// an entry with neither stays without a UOM key.
        /// </summary>
        private async Task<Data.Entities.ProductUom> SaveProductUomAsync(Data.Entities.ProductUom productUom)
        {
            if (productUom.UOM is not null)
            {
                productUom.UOMId = productUom.UOM.Id;
                productUom.UOM = null;
            }

            productUom.Product = null;

            if (!productUom.Id.HasValue)
            {
                productUom = await _productUomRepository.AddAsync(productUom);
            }
            else
            {
                productUom = await _productUomRepository.UpdateAsync(productUom);
            }

            return productUom;
        }

        /// <summary>
        /// Syncs the product's BOMs with the same delete/add/update rule. Each BOM added or updated
        /// then has its own lines synced inside SaveBOMAsync.
        /// </summary>
        private async Task SyncBoms(Data.Entities.Product product, List<Data.Entities.BOM> boms)
        {
            List<Data.Entities.BOM> currentBoms = await _bomRepository.GetByProductIdAsync(product.Id!.Value);

            List<Data.Entities.BOM> bomsToAdd = boms
                .Where(b => !b.Id.HasValue)
                .ToList();

            List<Data.Entities.BOM> bomsToUpdate = boms
                .Where(b => b.Id.HasValue)
                .ToList();

            List<Data.Entities.BOM> bomsToDelete = currentBoms
                .ExceptBy(
                    bomsToUpdate.Select(b => b.Id),
                    cb => cb.Id
                )
                .ToList();

            foreach (Data.Entities.BOM record in bomsToDelete)
            {
                await _bomRepository.DeleteAsync(record);
            }

            foreach (Data.Entities.BOM record in bomsToAdd)
            {
                record.ProductId = product.Id!.Value;
                await SaveBOMAsync(record);
            }

            foreach (Data.Entities.BOM record in bomsToUpdate)
            {
                record.ProductId = product.Id!.Value;
                await SaveBOMAsync(record);
            }
        }

        /// <summary>
        /// Called only from SaveBOMAsync after the BOM itself is written, so bom.Id is the saved
        /// BOM's Id. Lines follow the same rule: stored lines missing from the incoming list are
        /// deleted, and new lines are added.
        /// </summary>
        private async Task SyncBomLines(Data.Entities.BOM bom, List<Data.Entities.BOMLine> bomLines)
        {
            List<Data.Entities.BOMLine> currentBomLines = await _bomLineRepository.GetByBOMIdAsync(bom.Id!.Value);

            List<Data.Entities.BOMLine> bomLinesToAdd = bomLines
                .Where(b => !b.Id.HasValue)
                .ToList();

            List<Data.Entities.BOMLine> bomLinesToUpdate = bomLines
                .Where(b => b.Id.HasValue)
                .ToList();

            List<Data.Entities.BOMLine> bomLinesToDelete = currentBomLines
                .ExceptBy(
                    bomLinesToUpdate.Select(b => b.Id),
                    cb => cb.Id
                )
                .ToList();

            foreach (Data.Entities.BOMLine record in bomLinesToDelete)
            {
                await _bomLineRepository.DeleteAsync(record);
            }

            foreach (Data.Entities.BOMLine record in bomLinesToAdd)
            {
                record.BOMId = bom.Id!.Value;
                await SaveBOMLineAsync(record);
            }

            foreach (Data.Entities.BOMLine record in bomLinesToUpdate)
            {
                record.BOMId = bom.Id!.Value;
                await SaveBOMLineAsync(record);
            }
        }

        /// <summary>
        /// A BOM line must end up with both a UOM key and a product key, given either as an object
        /// or as an Id. Otherwise it throws, and the whole product save is rolled back.
        /// </summary>
        private async Task<Data.Entities.BOMLine> SaveBOMLineAsync(Data.Entities.BOMLine bomLine)
        {
            if (bomLine.UOM is not null)
            {
                bomLine.UOMId = bomLine.UOM.Id;
                bomLine.UOM = null;
            }

            if (!bomLine.UOMId.HasValue)
            {
                throw new ArgumentException(nameof(bomLine.UOMId));
            }

            if (bomLine.Product is not null)
            {
                bomLine.ProductId = bomLine.Product.Id;
                bomLine.Product = null;
            }

            if (!bomLine.ProductId.HasValue)
            {
                throw new ArgumentException(nameof(bomLine.ProductId));
            }

            if (!bomLine.Id.HasValue)
            {
                bomLine = await _bomLineRepository.AddAsync(bomLine);
            }
            else
            {
                bomLine = await _bomLineRepository.UpdateAsync(bomLine);
            }

            return bomLine;
        }

        /// <summary>
        /// Requires an activity status, then writes the BOM and syncs its lines. The lines are
        /// synced against the BOM returned by the repository.
        /// </summary>
        private async Task<Data.Entities.BOM> SaveBOMAsync(Data.Entities.BOM bom)
        {
            if (bom.ActivityStatus is not null)
            {
                bom.ActivityStatusId = bom.ActivityStatus.Id;
                bom.ActivityStatus = null;
            }

            if (!bom.ActivityStatusId.HasValue)
            {
                throw new ArgumentException(nameof(bom.ActivityStatusId));
            }

            // The lines are detached before the BOM is written and synced after, so a new BOM has
            // an Id for its lines to reference. A null Lines value becomes an empty list, which
            // deletes all stored lines of this BOM.
            List<Data.Entities.BOMLine> bomLines = bom.Lines ?? [];
            bom.Lines = null;

            if (!bom.Id.HasValue)
            {
                bom = await _bomRepository.AddAsync(bom);
            }
            else
            {
                bom = await _bomRepository.UpdateAsync(bom);
            }

            await SyncBomLines(bom, bomLines);

            return bom;
        }

        /// <summary>
        /// Syncs handling unit mappings with the same delete/add/update rule, after rejecting
        /// repeated entries.
        /// </summary>
        private async Task SyncProductHandlingUnitTypeMappings(Data.Entities.Product product, List<Data.Entities.ProductHandlingUnitTypeMapping> recordsToSync)
        {
            // The key takes the handling unit type object's Id when present and falls back to the
            // Id field. This matters because the object is only turned into an Id later, in the
            // save helper. Two entries with the same type and Quantity throw and abort the save.
            if (recordsToSync.GroupBy(phutm => new { HandlingUnitTypeId = phutm.HandlingUnitType?.Id ?? phutm.HandlingUnitTypeId, phutm.Quantity }).Any(g => g.Count() > 1))
            {
                throw new InvalidOperationException("Quantidade repetida.");
            }

            // Stored mappings are read through the repository's filter query limited to this
            // product, rather than a dedicated by-product method.
            List<Data.Entities.ProductHandlingUnitTypeMapping> currentRecords = await _productHandlingUnitTypeMappingRepository.GetAllAsync(
                new Data.Filters.ProductHandlingUnitTypeMappingFilter
                {
                    ProductId = product.Id!.Value
                }
            );

            List<Data.Entities.ProductHandlingUnitTypeMapping> recordsToAdd = recordsToSync
                .Where(ps => !ps.Id.HasValue)
                .ToList();

            List<Data.Entities.ProductHandlingUnitTypeMapping> recordsToUpdate = recordsToSync
                .Where(ps => ps.Id.HasValue)
                .ToList();

            List<Data.Entities.ProductHandlingUnitTypeMapping> recordsToDelete = currentRecords
                .ExceptBy(
                    recordsToUpdate.Select(ps => ps.Id),
                    cps => cps.Id
                )
                .ToList();

            foreach (Data.Entities.ProductHandlingUnitTypeMapping record in recordsToDelete)
            {
                await _productHandlingUnitTypeMappingRepository.DeleteAsync(record);
            }

            foreach (Data.Entities.ProductHandlingUnitTypeMapping record in recordsToAdd)
            {
                record.ProductId = product.Id;
                await SaveProductHandlingUnitTypeMappingAsync(record);
            }

            foreach (Data.Entities.ProductHandlingUnitTypeMapping record in recordsToUpdate)
            {
                record.ProductId = product.Id;
                await SaveProductHandlingUnitTypeMappingAsync(record);
            }
        }

        /// <summary>
        /// Requires both a handling unit type and a UOM, each given either as an object or as an
        /// Id, before writing.
        /// </summary>
        private async Task<Data.Entities.ProductHandlingUnitTypeMapping> SaveProductHandlingUnitTypeMappingAsync(Data.Entities.ProductHandlingUnitTypeMapping productHandlingUnitTypeMapping)
        {
            if (productHandlingUnitTypeMapping.HandlingUnitType is not null)
            {
                productHandlingUnitTypeMapping.HandlingUnitTypeId = productHandlingUnitTypeMapping.HandlingUnitType.Id;
                productHandlingUnitTypeMapping.HandlingUnitType = null;
            }
            if (!productHandlingUnitTypeMapping.HandlingUnitTypeId.HasValue)
            {
                throw new ArgumentException(nameof(productHandlingUnitTypeMapping.HandlingUnitTypeId));
            }

            if (productHandlingUnitTypeMapping.UOM is not null)
            {
                productHandlingUnitTypeMapping.UOMId = productHandlingUnitTypeMapping.UOM.Id;
                productHandlingUnitTypeMapping.UOM = null;
            }
            if (!productHandlingUnitTypeMapping.UOMId.HasValue)
            {
                throw new ArgumentException(nameof(productHandlingUnitTypeMapping.UOMId));
            }

            if (!productHandlingUnitTypeMapping.Id.HasValue)
            {
                productHandlingUnitTypeMapping = await _productHandlingUnitTypeMappingRepository.AddAsync(productHandlingUnitTypeMapping);
            }
            else
            {
                productHandlingUnitTypeMapping = await _productHandlingUnitTypeMappingRepository.UpdateAsync(productHandlingUnitTypeMapping);
            }

            return productHandlingUnitTypeMapping;
        }

        /// <summary>
        /// Syncs egg size mappings with the same delete/add/update rule and no duplicate check.
        /// </summary>
        private async Task SyncProductEggSizeMappings(Data.Entities.Product product, List<Data.Entities.ProductEggSizeMapping> productEggSizeMappings)
        {
            List<Data.Entities.ProductEggSizeMapping> currentProductEggSizeMappings = await _productEggSizeMappingRepository.GetAllAsync(
                new Data.Filters.ProductEggSizeMappingFilter
                {
                    ProductId = product.Id!.Value
                }
            );

            List<Data.Entities.ProductEggSizeMapping> productEggSizeMappingsToAdd = productEggSizeMappings
                .Where(ps => !ps.Id.HasValue)
                .ToList();

            List<Data.Entities.ProductEggSizeMapping> productEggSizeMappingsToUpdate = productEggSizeMappings
                .Where(ps => ps.Id.HasValue)
                .ToList();

            List<Data.Entities.ProductEggSizeMapping> productEggSizeMappingsToDelete = currentProductEggSizeMappings
                .ExceptBy(
                    productEggSizeMappingsToUpdate.Select(ps => ps.Id),
                    cps => cps.Id
                )
                .ToList();

            foreach (Data.Entities.ProductEggSizeMapping record in productEggSizeMappingsToDelete)
            {
                await _productEggSizeMappingRepository.DeleteAsync(record);
            }

            foreach (Data.Entities.ProductEggSizeMapping record in productEggSizeMappingsToAdd)
            {
                record.ProductId = product.Id;
                await SaveProductEggSizeMappingAsync(record);
            }

            foreach (Data.Entities.ProductEggSizeMapping record in productEggSizeMappingsToUpdate)
            {
                record.ProductId = product.Id;
                await SaveProductEggSizeMappingAsync(record);
            }
        }

        /// <summary>
        /// The EggSize object is cleared even when it was already null, and EggSizeId is not
        /// required, so a mapping can be saved without one.
        /// </summary>
        private async Task<Data.Entities.ProductEggSizeMapping> SaveProductEggSizeMappingAsync(Data.Entities.ProductEggSizeMapping productEggSizeMapping)
        {
            if (productEggSizeMapping.EggSize is not null)
            {
                productEggSizeMapping.EggSizeId = productEggSizeMapping.EggSize.Id;
            }
            productEggSizeMapping.EggSize = null;

            if (!productEggSizeMapping.Id.HasValue)
            {
                productEggSizeMapping = await _productEggSizeMappingRepository.AddAsync(productEggSizeMapping);
            }
            else
            {
                productEggSizeMapping = await _productEggSizeMappingRepository.UpdateAsync(productEggSizeMapping);
            }

            return productEggSizeMapping;
        }

        /// <summary>
        /// Syncs packagings. Rows to delete are found by checking a plain list of Guid ids instead
        /// of ExceptBy, but the rule is the same. Each packaging saved then syncs its own lines.
        /// </summary>
        private async Task SyncProductPackagings(Data.Entities.Product product, List<Data.Entities.ProductPackaging> recordsToSync)
        {
            List<Data.Entities.ProductPackaging> currentRecords = await _productPackagingRepository.GetByProductIdAsync(product.Id!.Value);

            List<Data.Entities.ProductPackaging> recordsToAdd = recordsToSync
                .Where(ps => !ps.Id.HasValue)
                .ToList();

            List<Data.Entities.ProductPackaging> recordsToUpdate = recordsToSync
                .Where(ps => ps.Id.HasValue)
                .ToList();

            List<Guid> recordsToUpdateIds = recordsToUpdate
                .Where(ps => ps is not null)
                .Select(ps => ps.Id!.Value)
                .ToList();

            // Stored packagings without an Id are never picked for deletion. For example, stored
            // {P1, P2} with incoming {P2} deletes only P1.
            List<Data.Entities.ProductPackaging> recordsToDelete = currentRecords
                .Where(cps => cps.Id.HasValue && !recordsToUpdateIds.Contains(cps.Id.Value))
                .ToList();

            foreach (Data.Entities.ProductPackaging record in recordsToDelete)
            {
                await _productPackagingRepository.DeleteAsync(record);
            }

            foreach (Data.Entities.ProductPackaging record in recordsToAdd)
            {
                record.ProductId = product.Id;
                await SaveProductPackagingAsync(record);
            }

            foreach (Data.Entities.ProductPackaging record in recordsToUpdate)
            {
                record.ProductId = product.Id;
                await SaveProductPackagingAsync(record);
            }
        }

        /// <summary>
        /// Clears the product reference and checks ProductId. SyncProductPackagings always sets
        /// ProductId just before calling, so the check fails only if the saved product had no Id.
        /// </summary>
        private async Task<Data.Entities.ProductPackaging> SaveProductPackagingAsync(Data.Entities.ProductPackaging productPackaging)
        {
            productPackaging.Product = null;

            if (!productPackaging.ProductId.HasValue)
            {
                throw new ArgumentException(nameof(productPackaging.ProductId));
            }

            // The lines are detached before the packaging write and synced after, so new
            // packagings have an Id for their lines. A null list deletes all stored lines of this
            // packaging.
            List<Data.Entities.ProductPackagingLine> productPackagingLines = productPackaging.ProductPackagingLines ?? [];
            productPackaging.ProductPackagingLines = null;

            if (!productPackaging.Id.HasValue)
            {
                productPackaging = await _productPackagingRepository.AddAsync(productPackaging);
            }
            else
            {
                productPackaging = await _productPackagingRepository.UpdateAsync(productPackaging);
            }

            await SyncProductPackagingLines(productPackaging, productPackagingLines);

            return productPackaging;
        }

        /// <summary>
        /// Syncs one packaging's lines against the lines stored for that packaging's Id. It uses
        /// the same Guid-list comparison as the packaging sync.
        /// </summary>
        private async Task SyncProductPackagingLines(Data.Entities.ProductPackaging productPackaging, List<Data.Entities.ProductPackagingLine> recordsToSync)
        {
            List<Data.Entities.ProductPackagingLine> currentRecords = await _productPackagingLineRepository.GetByProductPackagingIdAsync(productPackaging.Id!.Value);

            List<Data.Entities.ProductPackagingLine> recordsToAdd = recordsToSync
                .Where(ps => !ps.Id.HasValue)
                .ToList();

            List<Data.Entities.ProductPackagingLine> recordsToUpdate = recordsToSync
                .Where(ps => ps.Id.HasValue)
                .ToList();

            List<Guid> recordsToUpdateIds = recordsToUpdate
                .Where(ps => ps is not null)
                .Select(ps => ps.Id!.Value)
                .ToList();

            List<Data.Entities.ProductPackagingLine> recordsToDelete = currentRecords
                .Where(cps => cps.Id.HasValue && !recordsToUpdateIds.Contains(cps.Id.Value))
                .ToList();

            foreach (Data.Entities.ProductPackagingLine record in recordsToDelete)
            {
                await _productPackagingLineRepository.DeleteAsync(record);
            }

            foreach (Data.Entities.ProductPackagingLine record in recordsToAdd)
            {
                record.ProductPackagingId = productPackaging.Id;
                await SaveProductPackagingLineAsync(record);
            }

            foreach (Data.Entities.ProductPackagingLine record in recordsToUpdate)
            {
                record.ProductPackagingId = productPackaging.Id;
                await SaveProductPackagingLineAsync(record);
            }
        }

        /// <summary>
        /// Each packaging line needs a packaging key, a product key and a UOM key. The last two may
        /// be given as objects. A missing key throws and rolls back the whole save.
        /// </summary>
        private async Task<Data.Entities.ProductPackagingLine> SaveProductPackagingLineAsync(Data.Entities.ProductPackagingLine productPackagingLine)
        {
            productPackagingLine.ProductPackaging = null;

            if (!productPackagingLine.ProductPackagingId.HasValue)
            {
                throw new ArgumentException(nameof(productPackagingLine.ProductPackagingId));
            }

            if (productPackagingLine.Product is not null)
            {
                productPackagingLine.ProductId = productPackagingLine.Product.Id;
                productPackagingLine.Product = null;
            }
            if (!productPackagingLine.ProductId.HasValue)
            {
                throw new ArgumentException(nameof(productPackagingLine.ProductId));
            }

            if (productPackagingLine.UOM is not null)
            {
                productPackagingLine.UOMId = productPackagingLine.UOM.Id;
                productPackagingLine.UOM = null;
            }
            if (!productPackagingLine.UOMId.HasValue)
            {
                throw new ArgumentException(nameof(productPackagingLine.UOMId));
            }

            if (!productPackagingLine.Id.HasValue)
            {
                productPackagingLine = await _productPackagingLineRepository.AddAsync(productPackagingLine);
            }
            else
            {
                productPackagingLine = await _productPackagingLineRepository.UpdateAsync(productPackagingLine);
            }

            return productPackagingLine;
        }

        /// <summary>
        /// Syncs pack spec links with the same delete/add/update rule, using the Guid-list
        /// comparison for deletions.
        /// </summary>
        private async Task SyncPackSpecProducts(Data.Entities.Product product, List<Data.Entities.PackSpecProduct> recordsToSync)
        {
            List<Data.Entities.PackSpecProduct> currentRecords = await _packSpecProductRepository.GetByProductIdAsync(product.Id!.Value);

            List<Data.Entities.PackSpecProduct> recordsToAdd = recordsToSync
                .Where(ps => !ps.Id.HasValue)
                .ToList();

            List<Data.Entities.PackSpecProduct> recordsToUpdate = recordsToSync
                .Where(ps => ps.Id.HasValue)
                .ToList();

            List<Guid> recordsToUpdateIds = recordsToUpdate
                .Where(ps => ps is not null)
                .Select(ps => ps.Id!.Value)
                .ToList();

            List<Data.Entities.PackSpecProduct> recordsToDelete = currentRecords
                .Where(cps => cps.Id.HasValue && !recordsToUpdateIds.Contains(cps.Id.Value))
                .ToList();

            foreach (Data.Entities.PackSpecProduct record in recordsToDelete)
            {
                await _packSpecProductRepository.DeleteAsync(record);
            }

            foreach (Data.Entities.PackSpecProduct record in recordsToAdd)
            {
                record.ProductId = product.Id;
                await SavePackSpecProductAsync(record);
            }

            foreach (Data.Entities.PackSpecProduct record in recordsToUpdate)
            {
                record.ProductId = product.Id;
                await SavePackSpecProductAsync(record);
            }
        }

        /// <summary>
        /// Requires ProductId and a pack spec key. ProductId is always set by SyncPackSpecProducts
        /// before this call.
        /// </summary>
        private async Task<Data.Entities.PackSpecProduct> SavePackSpecProductAsync(Data.Entities.PackSpecProduct packSpecProduct)
        {
            packSpecProduct.Product = null;

            if (!packSpecProduct.ProductId.HasValue)
            {
                throw new ArgumentException(nameof(packSpecProduct.ProductId));
            }

            if (packSpecProduct.PackSpec is not null)
            {
                packSpecProduct.PackSpecId = packSpecProduct.PackSpec.Id;
                packSpecProduct.PackSpec = null;
            }
            if (!packSpecProduct.PackSpecId.HasValue)
            {
                throw new ArgumentException(nameof(packSpecProduct.PackSpecId));
            }

            // Both quantity UOM references are optional. Each is turned into its key only when the
            // object is present, and neither key is required.
            if (packSpecProduct.QuantityUOM is not null)
            {
                packSpecProduct.QuantityUOMId = packSpecProduct.QuantityUOM.Id;
                packSpecProduct.QuantityUOM = null;
            }
            if (packSpecProduct.TotalQuantityUOM is not null)
            {
                packSpecProduct.TotalQuantityUOMId = packSpecProduct.TotalQuantityUOM.Id;
                packSpecProduct.TotalQuantityUOM = null;
            }

            if (!packSpecProduct.Id.HasValue)
            {
                packSpecProduct = await _packSpecProductRepository.AddAsync(packSpecProduct);
            }
            else
            {
                packSpecProduct = await _packSpecProductRepository.UpdateAsync(packSpecProduct);
            }

            return packSpecProduct;
        }
    }
}
