/*
 * Saves documents together with their lines, line allocations, packaging-material allocations and
 * production-batch links, and answers read queries that mostly pass straight to the document
 * repository. A save runs in this order: validation, copying foreign keys from navigation objects,
 * snapshotting names, addresses and base quantities, numbering and barcoding new documents,
 * creating lots and handling units, and finally writing the header, a status-change record and
 * each child collection. Before each repository write, navigation properties are turned into id
 * values and set to null, so rows are written one by one and linked by keys. Saves and batch syncs
 * open a database transaction only when none is active, and creation or update events are raised
 * after that commit. SyncAsync and SyncManyAsync form a separate path that skips all enrichment
 * and keeps whichever copy has the newer UpdatedAt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Storage;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Events;
using Shared.Events.Interfaces;
using Shared.DB.Interfaces;
using Shared.Data.Filters;
using Shared.Data.Common;
using Shared.Common;
using Shared.Interfaces;
using Shared.Data.Enums;
using Shared.Common.Validators;
using Shared.Util;
using Microsoft.Extensions.Logging;

namespace Shared.DB.Services
{
    /// <summary>
    /// Builds on the generic entity service for Document. The base supplies _dbContext,
    /// _entityEventStore, FindByIdAsync, AddAsync and UpdateAsync, which are used below without
    /// qualification; this class adds the multi-table save and sync logic.
    /// </summary>
    public class DBDocumentService : DBBaseEntityService<Document>, IDocumentService
    {
        /// <summary>
        /// Repositories for the related tables. During a save they are used either to read values
        /// that get copied onto the document or to write child rows.
        /// </summary>
        private readonly ICarrierRepository _carrierRepository;
        private readonly ICountryRepository _countryRepository;
        private readonly ICustomerRepository _customerRepository;
        private readonly IDocumentRepository _documentRepository;
        private readonly IDocumentLineRepository _documentLineRepository;
        private readonly IDocumentLineAllocationRepository _documentLineAllocationRepository;
        private readonly IDocumentProductionBatchRepository _documentProductionBatchRepository;
        private readonly IDocumentStatusRepository _documentStatusRepository;
        private readonly IDocumentStatusChangeRepository _documentStatusChangeRepository;
        private readonly IDocumentTypeRepository _documentTypeRepository;
        private readonly IDriverRepository _driverRepository;
        private readonly IEggProductionSystemRepository _eggProductionSystemRepository;
        private readonly IEmployeeRepository _employeeRepository;
        private readonly IHandlingUnitRepository _handlingUnitRepository;
        private readonly IHandlingUnitTypeRepository _handlingUnitTypeRepository;
        private readonly ILocationRepository _locationRepository;
        /// <summary>
        /// Lots go through the lot service rather than a repository, both for filtered lookups and
        /// for saving new lots.
        /// </summary>
        private readonly ILotService _lotService;
        private readonly ILotTypeRepository _lotTypeRepository;
        private readonly IPackagingMaterialAllocationRepository _packagingMaterialAllocationRepository;
        private readonly IProductRepository _productRepository;
        private readonly ISeriesRepository _seriesRepository;
        private readonly ISupplierRepository _supplierRepository;
        private readonly ITradeLotRepository _tradeLotRepository;
        private readonly IUOMRepository _uomRepository;
        private readonly IVehicleRepository _vehicleRepository;
        /// <summary>
        /// One validator per service instance. SaveDocumentAsync runs it first, through
        /// AssertDocumentIsValid.
        /// </summary>
        private readonly DocumentValidator _documentValidator = new();

        /// <summary>
        /// The document repository also goes to the base constructor, so base operations and the
        /// direct _documentRepository calls here use the same repository.
        /// </summary>
        public DBDocumentService(
            AppDbContext dbContext,
            ICarrierRepository carrierRepository,
            ICountryRepository countryRepository,
            ICustomerRepository customerRepository,
            IDocumentRepository documentRepository,
            IDocumentLineRepository documentLineRepository,
            IDocumentLineAllocationRepository documentLineAllocationRepository,
            IDocumentProductionBatchRepository documentProductionBatchRepository,
            IDocumentStatusRepository documentStatusRepository,
            IDocumentStatusChangeRepository documentStatusChangeRepository,
            IDocumentTypeRepository documentTypeRepository,
            IDriverRepository driverRepository,
            IEggProductionSystemRepository eggProductionSystemRepository,
            IEmployeeRepository employeeRepository,
            IHandlingUnitRepository handlingUnitRepository,
            IHandlingUnitTypeRepository handlingUnitTypeRepository,
            ILocationRepository locationRepository,
            ILotService lotService,
            ILotTypeRepository lotTypeRepository,
            IPackagingMaterialAllocationRepository packagingMaterialAllocationRepository,
            IProductRepository productRepository,
            ISeriesRepository seriesRepository,
            ISupplierRepository supplierRepository,
            ITradeLotRepository tradeLotRepository,
            IUOMRepository uomRepository,
            IVehicleRepository vehicleRepository,
            IEntityEventStore entityEventStore) : base(dbContext, documentRepository, entityEventStore)
        {
            _carrierRepository = carrierRepository;
            _countryRepository = countryRepository;
            _customerRepository = customerRepository;
            _documentRepository = documentRepository;
            _documentLineRepository = documentLineRepository;
            _documentLineAllocationRepository = documentLineAllocationRepository;
            _documentProductionBatchRepository = documentProductionBatchRepository;
            _documentStatusRepository = documentStatusRepository;
            _documentStatusChangeRepository = documentStatusChangeRepository;
            _documentTypeRepository = documentTypeRepository;
            _eggProductionSystemRepository = eggProductionSystemRepository;
            _employeeRepository = employeeRepository;
            _driverRepository = driverRepository;
            _handlingUnitRepository = handlingUnitRepository;
            _handlingUnitTypeRepository = handlingUnitTypeRepository;
            _locationRepository = locationRepository;
            _lotService = lotService;
            _lotTypeRepository = lotTypeRepository;
            _packagingMaterialAllocationRepository = packagingMaterialAllocationRepository;
            _productRepository = productRepository;
            _seriesRepository = seriesRepository;
            _supplierRepository = supplierRepository;
            _tradeLotRepository = tradeLotRepository;
            _uomRepository = uomRepository;
            _vehicleRepository = vehicleRepository;
        }

        /// <summary>
        /// Passes straight to the repository. includes names related entities to load, and
        /// includeDeleted widens the query to logically deleted rows.
        /// </summary>
        public async Task<List<Document>> GetAllAsync(string? search = null, DocumentFilter? filter = null, string[]? includes = null, bool includeDeleted = false)
        {
            return await _documentRepository.GetAllAsync(search, filter, includes, includeDeleted);
        }

        public async Task<int> GetCountAsync(DocumentFilter? filter = null, string[]? includes = null, bool includeDeleted = false)
        {
            return await _documentRepository.GetCountAsync(filter, includes, includeDeleted);
        }

        /// <summary>
        /// Returns the distinct documents that the lines were copied from, followed by the document
        /// itself. For example, if two lines point at lines of document X and one points at a line
        /// of Y, the result is [X, Y, document]. It iterates document.DocumentLines, so the loaded
        /// document must carry its lines.
        /// </summary>
        public async Task<List<Document>> GetDocumentWithRelatedList(System.Guid id, string[]? includes = null)
        {
            var document = await _documentRepository.FindByIdAsync(id, includes)!;
            var relatedDocuments = new List<Document>();

            foreach (var line in document.DocumentLines)
            {
                if (line.OriginDocumentLineId != null)
                {
                    // The origin line is loaded only to learn its DocumentId. The owning document
                    // is then loaded with the same includes as the main one.
                    var originLine = await _documentLineRepository.FindByIdAsync(line.OriginDocumentLineId!.Value);
                    var relatedDoc = await _documentRepository.FindByIdAsync(originLine.DocumentId!.Value, includes)!;
                    // Deduplicates by Id, so several lines from one origin document add it only
                    // once, in first-seen order.
                    if (!relatedDocuments.Any(d => d.Id == relatedDoc.Id)) relatedDocuments.Add(relatedDoc);
                }
            }

            // The requested document always ends the list, after every origin document.
            relatedDocuments.Add(document);
            return relatedDocuments;
        }

        /// <summary>
        /// Next number is the highest stored number for the type and series plus one. For example,
        /// a stored maximum of 41 gives 42. FillNumber uses it for new documents.
        /// </summary>
        public async Task<int> GetNextNumber(System.Guid typeId, System.Guid seriesId)
        {
            var numberOfLastDocument = await _documentRepository.GetMaxNumberAsync(typeId, seriesId);
            return numberOfLastDocument + 1;
        }

        /// <summary>
        /// Retrieves a paginated result set of DocumentDto objects with additional information.
        /// </summary>
        /// <param name="documentTypeId">The ID of the document type to filter by.</param>
        /// <param name="seriesId">The ID of the series to filter by.</param>
        /// <param name="pageNumber">The current page number.</param>
        /// <param name="pageSize">The number of items per page.</param>
        /// <param name="search">Optional search criteria.</param>
        /// <param name="includeProperties">Optional related entities to include in the query results for each DocumentDto,
        /// use "."" for nested includes e.g. "DocumentLines.Prouct".
        /// </param>
        /// <returns>An object containing a list of DocumentDtos and pagination information.</returns>
        public async Task<PaginatedResult<Document>> GetPaginatedOfTypeAndSeriesAsync(
            System.Guid? documentTypeId,
            System.Guid? seriesId,
            int pageNumber,
            int pageSize,
            string? search = null,
            string[]? includeProperties = null)
        {
            // Total pages come from the filtered count. For example, 45 items at 20 per page gives
            // ceil(2.25) = 3 pages. A count of 0 gives 0, which the next check raises to 1 so an
            // empty result still reports one page.
            var totalItemCount = await _documentRepository.GetCountOfTypeAndSeriesAsync(documentTypeId, seriesId, search);
            var totalPages = (int)Math.Ceiling((double)totalItemCount / pageSize);

            if (totalPages <= 0)
            {
                totalPages = 1;
            }

            // -1 asks for the last page. With 3 pages it becomes page 3.
            if (pageNumber == -1)
            {
                pageNumber = totalPages;
            }

            // Safety clamp so you never do Skip() with a negative or crazy number
            pageNumber = Math.Min(pageNumber, totalPages);
            // Requests above the last page fall back to it through the Min above. Zero or negative
            // requests become page 1, so the repository always receives a page between 1 and
            // totalPages.
            if (pageNumber < 1) pageNumber = 1;

            var items = new List<Document>();
            try
            {
                items = await _documentRepository.GetPaginatedOfTypeAndSeriesAsync(documentTypeId!, seriesId!, pageNumber, pageSize, search, includeProperties);
            }
            catch (Exception e)
            {
                // Writes the exception to the console and rethrows it unchanged; no partial result
                // is returned.
                System.Console.WriteLine(e);
                throw;
            }
            // CurrentPage reports the clamped page, which may differ from the one requested.
            return new PaginatedResult<Document>
            {
                Items = items,
                TotalPages = totalPages,
                CurrentPage = pageNumber,
                PageSize = pageSize,
                TotalItems = totalItemCount
            };
        }

        public async Task<DateTime?> GetLastDateAsync(Guid? documentTypeId, Guid? seriesId)
        {
            // Passes to the repository. The result is null when the repository finds no date for
            // that type and series.
            DateTime? lastDate = await _documentRepository.GetLastDateAsync(documentTypeId, seriesId);
            return lastDate;
        }

        /// <summary>
        /// Gets the most recent update timestamp among all documents, optionally filtered.
        /// </summary>
        /// <param name="seriesId">Optional series ID to filter documents.</param>
        /// <param name="destinationLocationId">Optional destination location ID to filter documents.</param>
        /// <param name="includeDeleted">Whether to include deleted entities. Default is false.</param>
        /// <returns>The most recent update timestamp or null if no documents exist.</returns>
        public async Task<DateTime?> GetLastUpdatedAtAsync(
            Guid? seriesId = default,
            Guid? destinationLocationId = default,
            bool includeDeleted = false)
        {
            return await _documentRepository.GetLastUpdatedAtAsync(
                seriesId, destinationLocationId, includeDeleted);
        }
        
        /// <summary>
        /// Retrieves documents updated after a specified date.
        /// </summary>
        /// <param name="dateTime">The filter date - only documents updated after this date are returned.</param>
        /// <param name="seriesId">Optional series ID to filter by.</param>
        /// <param name="destinationLocationId">Optional destination location ID to filter by.</param>
        /// <param name="includes">Optional array of related entities to include in the query (e.g., "Customer", "Supplier").</param>
        /// <param name="includeDeleted">Whether to include logically deleted records. Default is false.</param>
        /// <returns>List of Document entities updated after the specified date.</returns>
        public async Task<List<Document>> GetUpdatedSinceAsync(
            DateTime dateTime,
            Guid? seriesId,
            Guid? destinationLocationId = default,
            string[]? includes = null,
            bool includeDeleted = false)
        {
            return await _documentRepository.GetUpdatedSinceAsync(
                dateTime, seriesId, destinationLocationId, includes, includeDeleted);
        }

        public async Task<Document?> FindByBarcodeAsync(string barcode, string[]? includes = null)
        {
            // Barcodes are built by FillBarcode when a document is first saved. Returns null when
            // no document matches.
            return await _documentRepository.FindByBarcodeAsync(barcode, includes);
        }

        public async Task<Document?> FindByRelatedDocumentIdAsync(System.Guid id, string[]? includes = null)
        {
            return await _documentRepository.FindByRelatedDocumentIdAsync(id, includes);
        }

        /// <summary>
        /// GetFirst, GetLast, GetNext and GetPrevious all pass to the repository, scoped to one
        /// type and series. The optional order criteria decide the ordering, and Next and Previous
        /// are relative to currentId.
        /// </summary>
        public async Task<Document?> GetFirstAsync(
            System.Guid documentTypeId, System.Guid seriesId,
            List<OrderCriterion<Document>>? orderCriteria = null, string[]? includes = null)
        {
            return await _documentRepository.GetFirstAsync(documentTypeId, seriesId, orderCriteria, includes);
        }
        public async Task<Document?> GetLastAsync(
            System.Guid documentTypeId, System.Guid seriesId,
            List<OrderCriterion<Document>>? orderCriteria = null, string[]? includes = null)
        {
            return await _documentRepository.GetLastAsync(documentTypeId, seriesId, orderCriteria, includes);
        }
        public async Task<Document?> GetNextAsync(
           System.Guid documentTypeId, System.Guid seriesId, System.Guid currentId,
           List<OrderCriterion<Document>>? orderCriteria = null, string[]? includes = null)
        {
            return await _documentRepository.GetNextAsync(documentTypeId, seriesId, currentId, orderCriteria, includes);
        }

        public async Task<Document?> GetPreviousAsync(
            System.Guid documentTypeId, System.Guid seriesId, System.Guid currentId,
            List<OrderCriterion<Document>>? orderCriteria = null, string[]? includes = null)
        {
            return await _documentRepository.GetPreviousAsync(documentTypeId, seriesId, currentId, orderCriteria, includes);
        }

        /// <summary>
        /// Changes only the status, through the base UpdateAsync. The validation, snapshot filling
        /// and child syncing that SaveDocumentAsync performs do not run here.
        /// </summary>
        public async Task<Document> SetDocumentStatusAsync(
            System.Guid documentId, string documentStatusCode)
        {
            var document = await FindByIdAsync(documentId);
            // The status is looked up by code, and its Id is dereferenced right away, so the code
            // must match an existing status.
            var documentStatus = await _documentStatusRepository.FindByCodeAsync(documentStatusCode);

            document.DocumentStatus = documentStatus;
            // Both the navigation and the foreign key are set, so the update sees the new status
            // whichever of the two it reads.
            document.DocumentStatusId = documentStatus.Id!.Value;

            return await UpdateAsync(document);
        }

        /// <summary>
        /// Main create-or-update entry point. A null Id means create, which assigns a number and a
        /// barcode. The document graph is enriched and detached, persisted within a transaction,
        /// and after commit an EntityCreatedEvent or EntityUpdatedEvent is raised.
        /// </summary>
        public async Task<Document> SaveDocumentAsync(Document document)
        {
            // Validation runs before the foreign keys are copied from navigations, so
            // AssertDocumentIsValid has to fall back to DocumentType and Series objects itself.
            await AssertDocumentIsValid(document);
            // An empty list ensures that later loops and SelectMany over the lines do not fail on
            // a document sent without lines.
            document.DocumentLines ??= new();

            // Copies ids from attached navigation objects so later steps can work from foreign
            // keys only. Most copies happen only when the key is still null, but the BOM, delivery
            // address, egg grader, carrier, product and packaging keys are overwritten whenever
            // the object is present.
            if (document.BOM != null) document.BOMId = document.BOM.Id;
            if (document.DocumentTypeId == null && document.DocumentType != null) document.DocumentTypeId = document.DocumentType.Id;
            if (document.DocumentStatusId == null && document.DocumentStatus != null) document.DocumentStatusId = document.DocumentStatus.Id;
            if (document.SeriesId == null && document.Series != null) document.SeriesId = document.Series.Id;
            if (document.SupplierId == null && document.Supplier != null) document.SupplierId = document.Supplier.Id;
            if (document.CustomerId == null && document.Customer != null) document.CustomerId = document.Customer.Id;
            if (document.DeliveryCustomerAddress != null) document.DeliveryCustomerAddressId = document.DeliveryCustomerAddress.Id;
            if (document.OriginLocationId == null && document.OriginLocation != null) document.OriginLocationId = document.OriginLocation.Id;
            if (document.DestinationLocationId == null && document.DestinationLocation != null) document.DestinationLocationId = document.DestinationLocation.Id;
            if (document.EggGrader != null) document.EggGraderId = document.EggGrader.Id;
            if (document.Carrier != null) document.CarrierId = document.Carrier.Id;
            if (document.DriverId == null && document.Driver != null) document.DriverId = document.Driver.Id;
            if (document.Product != null) document.ProductId = document.Product.Id;
            if (document.ProductPackaging != null) document.ProductPackagingId = document.ProductPackaging.Id;
            if (document.VehicleId == null && document.Vehicle != null) document.VehicleId = document.Vehicle.Id;

            // Opens a transaction only when no ambient one exists. When a caller already has one
            // (for example SyncManyAsync or an outer unit of work), this method neither commits
            // nor rolls back and leaves that to the caller.
            using var transaction = _dbContext.Database.CurrentTransaction == null
                ? await _dbContext.Database.BeginTransactionAsync()
                : null;
            try
            {
                // This must run before FillBarcode, because it sets DocumentTypeCode and
                // SeriesCode, which the barcode is built from.
                await FillRedundantFields(document);
                if (document.Id == null)
                {
                    // Only new documents are numbered. An existing document keeps its number and
                    // barcode even if its type or series changes.
                    await FillNumber(document);
                    // Number must be filled before barcode
                    await FillBarcode(document);
                }
                // Lots and handling units are created before the document is written. These steps
                // replace temporary objects on allocations with stored ids, which the allocation
                // rows then need.
                await AutoGenerateLots(document);
                await AutoGenerateHandlingUnits(document);

                // Captured here because _SaveDocumentAsync assigns an Id, after which document.Id
                // can no longer tell creation from update.
                bool isCreating = document.Id == null;
                document = await _SaveDocumentAsync(document);

                // With an outer transaction, nothing is committed here, and the events below are
                // raised while that transaction is still open.
                if (transaction != null) await transaction.CommitAsync();

                // Raise events after successful commit
                if (isCreating)
                {
                    // Events carry the document returned by _SaveDocumentAsync, whose navigations
                    // and child collections were cleared for the write.
                    await _entityEventStore.Raise(
                        new EntityCreatedEvent<Document>(document));
                }
                else
                {
                    await _entityEventStore.Raise(
                        new EntityUpdatedEvent<Document>(document));
                }

                return document;
            }
            catch
            {
                // Any failure in enrichment or persistence undoes every write made in this
                // transaction, including lots, trade lots and handling units created along the
                // way, and then rethrows.
                if (transaction != null) await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Throws when the validator rejects the document. For new documents it also throws when
        /// the last stored document of the same type and series has a later date. Equal dates are
        /// allowed.
        /// </summary>
        private async Task AssertDocumentIsValid(Document document)
        {
            var validation = _documentValidator.Validate(document);
            if (!validation.IsValid)
                throw new Exception("Documento inválido: " + validation.Reason);

            if (document.Id == null)
            {
                // The type and series may arrive only as navigation objects at this point, because
                // foreign-key copying happens after validation.
                var lastDocument = await _documentRepository.GetLastAsync(
                    (document.DocumentTypeId ?? document.DocumentType!.Id)!.Value,
                    (document.SeriesId ?? document.Series!.Id)!.Value
                );

                // The first document of a type and series has nothing to compare against and
                // passes.
                if (lastDocument == null)
                    return;

                // Cannot save document with date before the last document
                if (lastDocument.Date > document.Date)
                    throw new Exception("Data do documento não pode ser anterior ao último documento do mesmo tipo e série.");
            }
        }

        /// <summary>
        /// Writes the header and then its children. Navigations are nulled and child collections
        /// detached so the header is written alone. The children are then reconciled one collection
        /// at a time using the document's Id.
        /// </summary>
        private async Task<Document> _SaveDocumentAsync(Document document)
        {
            // Clearing every reference navigation leaves only foreign-key values on the header
            // when it reaches AddAsync or UpdateAsync.
            document.BOM = null;
            document.DocumentType = null;
            document.DocumentStatus = null;
            document.ProductionLot = null;
            document.Series = null;
            document.Supplier = null;
            document.Customer = null;
            document.DeliveryCustomerAddress = null;
            document.OriginLocation = null;
            document.DestinationLocation = null;
            document.EggGrader = null;
            document.Carrier = null;
            document.Driver = null;
            document.Product = null;
            document.ProductPackaging = null;
            document.Vehicle = null;

            // Children are copied out and removed from the header. They are saved separately
            // below, once the header has an Id to point to.
            var documentLines = document.DocumentLines?.ToList() ?? new();
            document.DocumentLines = null;
            var packagingMaterialAllocations = document.PackagingMaterialAllocations?.ToList() ?? new();
            document.PackagingMaterialAllocations = null;
            var documentProductionBatches = document.DocumentProductionBatches ?? new();
            document.DocumentProductionBatches = null;

            Guid? oldDocumentStatusId = null;
            // The Id decides insert or update. On update, the stored copy is read first to capture
            // the status before the change.
            if (document.Id == null)
                document = await AddAsync(document);
            else
            {
                // Updating a document that is not stored fails here instead of inserting it.
                var oldDocument = await FindByIdAsync(document.Id!.Value);
                if (oldDocument == null)
                    throw new InvalidOperationException("Document not found.");
                oldDocumentStatusId = oldDocument.DocumentStatusId;
                document = await UpdateAsync(document);
            }

            // Agora sim, fora dos if/else:
            if (oldDocumentStatusId == null || oldDocumentStatusId != document.DocumentStatusId)
            {
                // A status-change row is written on every creation (old status null) and whenever
                // an update changes the status. It is stamped with the document's UpdatedAt and
                // UpdatedByUserId after the write.
                var statusChange = new DocumentStatusChange
                {
                    DocumentId = document.Id,
                    OldDocumentStatusId = oldDocumentStatusId,
                    NewDocumentStatusId = document.DocumentStatusId,
                    ChangedAt = document.UpdatedAt,
                    ChangedByUserId = document.UpdatedByUserId
                };
                await _documentStatusChangeRepository.AddAsync(statusChange);
            }

            // Production-batch links are saved before UpdateFinishedProductLine, because that
            // method reads the links back from the database by document id.
            await SyncDocumentProductionBatches(document, documentProductionBatches);
            if (document.DocumentTypeId == DocumentType.OPId)
            {
                // For OP-type documents, the in-memory lines list is adjusted before it is synced,
                // possibly adding a finished-product line and its allocations, so those changes
                // get persisted by SyncDocumentLines.
                await UpdateFinishedProductLine(document.Id!.Value, documentLines);
            }

            // Save document line will create the allocations, if needed
            await SyncDocumentLines(document, documentLines);

            // Packaging-material allocations are synced last, separately from the line
            // allocations.
            await SyncPackagingMaterialAllocations(document, packagingMaterialAllocations);

            return document;
        }

        /// <summary>
        /// Copies descriptive values from related records onto the document, its lines and their
        /// allocations, so they are stored with it. It also resolves line and allocation
        /// navigations to ids and computes base quantities. Lookups that must succeed throw when
        /// the related record is missing.
        /// </summary>
        private async Task FillRedundantFields(Document document)
        {
            bool isCreating = document.Id == null;
            // SeriesId and DocumentTypeId must be set by this point; SaveDocumentAsync copies them
            // from navigations beforehand.
            var series = await _seriesRepository.FindByIdAsync(document.SeriesId!.Value);

            // Document Type
            var documentType = await _documentTypeRepository.FindByIdAsync(document.DocumentTypeId!.Value);
            document.DocumentTypeCode = documentType.Code;
            document.DocumentTypeDescription = documentType.Description;
            document.SeriesCode = series.Code;

            if (document.SupplierId != null)
            {
                var supplier = await _supplierRepository.FindByIdAsync(document.SupplierId!.Value);
                document.SupplierName = supplier.Name;
            }

            if (document.CustomerId != null)
            {
                var customer = await _customerRepository.FindByIdAsync(document.CustomerId!.Value);
                document.CustomerName = customer.Name;
            }

            // Vehicle and Carrier
            if (document.VehicleId != null)
            {
                // Vehicle model and plate are copied only when a vehicle is referenced. Otherwise
                // any earlier values stay as they are.
                var vehicle = await _vehicleRepository.FindByIdAsync(document.VehicleId.Value)
                    ?? throw new Exception("Veiculo não encontrado (FillRedundantFields)");
                document.VehicleModel = vehicle.Model;
                document.VehicleLicensePlate = vehicle.LicensePlate;
            }
            // Carrier values come from the attached Carrier object, not from a lookup, so they
            // refresh only when the caller sends that object.
            if (document.Carrier != null)
            {
                document.CarrierName = document.Carrier.Name;
                document.CarrierGln = document.Carrier.Gln;
            }
            if (document.DriverId != null)
            {
                var driver = await _driverRepository.FindByIdAsync(document.DriverId.Value);
                document.DriverName = driver.Name;
            }

            // The name comes from the chosen location, but address, city, postal code and country
            // come from the top of its parent chain. For example, for a shelf inside a warehouse
            // inside a site, the name is the shelf's and the address is the site's.
            if (document.OriginLocationId != null)
            {
                var originLocation = await _locationRepository.FindByIdAsync(document.OriginLocationId!.Value) ?? throw new Exception("Local origem inválido");
                document.OriginLocationName = originLocation.Name;
                var actualLocation = originLocation;
                while (actualLocation.ParentId != null)
                {
                    actualLocation = await _locationRepository.FindByIdAsync(actualLocation.ParentId!.Value) ?? throw new Exception("Local origem inválido");
                }
                document.OriginLocationAddress = actualLocation.Address;
                document.OriginLocationCity = actualLocation.City;
                document.OriginLocationPostalCode = actualLocation.PostalCode;
                if (actualLocation.CountryId != null)
                {
                    var country = await _countryRepository.FindByIdAsync(actualLocation.CountryId!.Value) ?? throw new Exception("País inválido");
                    document.OriginLocationCountryName = country.Name;
                }
            }

            // Destination uses the same parent walk as origin, so nested destination locations
            // report their root location's address.
            if (document.DestinationLocationId != null)
            {
                var destinationLocation = await _locationRepository.FindByIdAsync(document.DestinationLocationId!.Value) ?? throw new Exception("Local inválido");
                document.DestinationLocationName = destinationLocation.Name;
                var actualLocation = destinationLocation;
                while (actualLocation.ParentId != null)
                {
                    actualLocation = await _locationRepository.FindByIdAsync(actualLocation.ParentId!.Value) ?? throw new Exception("Local inválido");
                }
                document.DestinationLocationAddress = actualLocation.Address;
                document.DestinationLocationCity = actualLocation.City;
                document.DestinationLocationPostalCode = actualLocation.PostalCode;
                if (actualLocation.CountryId != null)
                {
                    var country = await _countryRepository.FindByIdAsync(actualLocation.CountryId!.Value) ?? throw new Exception("País inválido");
                    document.DestinationLocationCountryName = country.Name;
                }
            }
            // Only the creator's name is filled on creation and only the updater's name on update.
            // A given employee id must exist or the save fails.
            if (isCreating)
            {
                if (document.CreatedByEmployeeId != null)
                {
                    var employee = await _employeeRepository.FindByIdAsync(document.CreatedByEmployeeId!.Value);
                    if (employee == null) throw new Exception("Funcionário inválido");
                    document.CreatedByEmployeeName = employee.Name;
                }
            }
            else
            {
                if (document.UpdatedByEmployeeId != null)
                {
                    var employee = await _employeeRepository.FindByIdAsync(document.UpdatedByEmployeeId!.Value);
                    if (employee == null) throw new Exception("Funcionário inválido");
                    document.UpdatedByEmployeeName = employee.Name;
                }
            }

            // Text lines are skipped entirely: no navigation resolution, no snapshot, no base
            // quantity.
            foreach (var documentLine in document.DocumentLines ?? new())
            {
                if (documentLine.DocumentLineType == DocumentLineType.Text) continue;

                if (documentLine.Product != null && documentLine.ProductId == null)
                {
                    documentLine.ProductId = documentLine.Product.Id;
                }
                // The Product and UOM navigations are dropped after their ids are taken, so only
                // ids are carried into the later save steps.
                documentLine.Product = null;               
                
                if (documentLine.UOM != null && documentLine.UOMId == null)
                {
                    documentLine.UOMId = documentLine.UOM.Id;
                }
                documentLine.UOM = null;
                
                // Lot-association lines keep no product or unit snapshot. All other non-text lines
                // must have ProductId and UOMId.
                if (documentLine.DocumentLineType != DocumentLineType.LotAssociation)
                {
                    var product = await _productRepository.FindByIdAsync(documentLine.ProductId!.Value) ?? throw new Exception("Produto não econtrado (FillRedundantFields)");
                    var uom = await _uomRepository.FindByIdAsync(documentLine.UOMId!.Value) ?? throw new Exception("Unidade não econtrada (FillRedundantFields)");
                    documentLine.Description = product.Name;
                    documentLine.ProductReference = product.Reference;
                    documentLine.UOMName = uom.Name;
                    documentLine.UOMAbbreviation = uom.Abbreviation;
                    documentLine.UOMFactor = uom.Factor;
                    // Base quantities convert to the unit's base through its factor. For example,
                    // quantity 3 in a unit with factor 12 gives 36, and the ordered quantity is
                    // converted the same way.
                    documentLine.BaseQuantity = documentLine.Quantity * uom.Factor;
                    documentLine.OrderedBaseQuantity = documentLine.OrderedQuantity * uom.Factor;
                }
                
                // Allocations under every non-text line, lot-association lines included, need a
                // product and a unit. They receive the unit snapshot and their own base quantity.
                foreach (var documentLineAllocation in documentLine.DocumentLineAllocations ?? new())
                {
                    if (documentLineAllocation.Product != null && documentLineAllocation.ProductId == null)
                    {
                        documentLineAllocation.ProductId = documentLineAllocation.Product.Id;
                    }
                    documentLineAllocation.Product = null;

                    if (documentLineAllocation.UOM != null && documentLineAllocation.UOMId == null)
                    {
                        documentLineAllocation.UOMId = documentLineAllocation.UOM.Id;
                    }
                    documentLineAllocation.UOM = null;

                    var allocationProduct = await _productRepository.FindByIdAsync(documentLineAllocation.ProductId!.Value) ?? throw new Exception("Produto não econtrado (FillRedundantFields)");
                    var allocationUom = await _uomRepository.FindByIdAsync(documentLineAllocation.UOMId!.Value) ?? throw new Exception("Unidade não econtrada (FillRedundantFields)");
                    documentLineAllocation.UOMName = allocationUom.Name;
                    documentLineAllocation.UOMAbbreviation = allocationUom.Abbreviation;
                    documentLineAllocation.UOMFactor = allocationUom.Factor;
                    documentLineAllocation.BaseQuantity = documentLineAllocation.Quantity * allocationUom.Factor;
                }
            }
        }

        private async Task FillNumber(Document document)
        {
            // Uses the current maximum for the type and series, so the number depends on documents
            // already stored when this runs.
            document.Number = await GetNextNumber(document.DocumentTypeId!.Value, document.SeriesId!.Value);
            await Task.CompletedTask;
        }

        private async Task FillBarcode(Document document)
        {
            // Barcode is type code, a dot, series code and the number padded to six digits. For
            // example, type code FT, series A and number 42 give FT.A000042.
            document.Barcode =
                document.DocumentTypeCode
                + "."
                + document.SeriesCode
                + document.Number.ToString("D6");
            await Task.CompletedTask;
        }

        /// <summary>
        /// Makes sure every allocation on a lot-tracked product points at a stored lot. New lots
        /// get their codes and defaults filled in, reuse an existing lot with the same product,
        /// type and code when exactly one exists, and are saved otherwise. Allocations on products
        /// without lot tracking are stripped of any lot.
        /// </summary>
        private async Task AutoGenerateLots(Document document)
        {
            // Egg production systems are loaded once up front and matched in memory for each
            // raw-egg lot below.
            var eggProductionSystems = await _eggProductionSystemRepository.GetAllAsync();
            var lotTypes = await _lotTypeRepository.GetAllAsync();
            var series = await _seriesRepository.GetAllAsync();
            foreach (var documentLine in document.DocumentLines ?? new())
            {
                // OP and text lines are not processed here. For OP documents, finished-product
                // lots are handled by UpdateFinishedProductLine.
                if (documentLine.DocumentLineType == DocumentLineType.OP) continue;
                if (documentLine.DocumentLineType == DocumentLineType.Text) continue;

                foreach (var documentLineAllocation in documentLine.DocumentLineAllocations ?? new())
                {
                    var product = await _productRepository.FindByIdAsync(
                        documentLineAllocation.ProductId!.Value,
                        ["EggProductionSystem", "StockTrackingType"]);
                    var lot = documentLineAllocation.Lot;
                    // Lot tracking is decided by the product's stock tracking type code. Any other
                    // code clears both the lot object and LotId.
                    if (product.StockTrackingType.Code != "lot")
                    {
                        documentLineAllocation.Lot = null;
                        documentLineAllocation.LotId = null;
                        continue;
                    }

                    // A lot-tracked allocation must carry a lot object. A lot that already has an
                    // Id is kept as it is.
                    if (lot == null) throw new Exception("Lot - Is null");
                    if (lot.Id != null) continue;

                    // Raw-egg lots without a code get one generated from series code, lay date and
                    // producer code, so all three must be present.
                    if (lot.LotType.Code == "rawegg")
                    {
                        if (string.IsNullOrWhiteSpace(lot.Code))
                        {
                            lot.Code = LotUtil.GenerateHatcheryCode(
                                lot.Series!.Code!,
                                lot.LayDate!.Value,
                                lot.EggProducerCode!
                             );
                        }
                        if (lot.EggProductionSystem == null)
                        {
                            // The production system is the one whose code, as text, equals the
                            // first character of EggProducerCode. First throws when none matches.
                            lot.EggProductionSystem = eggProductionSystems.First(eps =>
                            eps.Code.ToString() == lot.EggProducerCode!.Substring(0, 1));
                        }
                        if (lot.BestBeforeDate == null)
                        {
                            // Default best-before is the lay date plus 28 days. A date supplied by
                            // the caller is kept.
                            lot.BestBeforeDate = lot.LayDate!.Value.AddDays(28);
                        }
                    }
                    if (lot.LotType.Code == "custom")
                    {
                        if (string.IsNullOrWhiteSpace(lot.Code))
                        {
                            // Custom lots without a code get one generated from the series code
                            // alone.
                            lot.Code = LotUtil.GenerateDefaultCode(
                                lot.Series!.Code!
                            );
                        }
                    }

                    // Looks for an existing lot with the same product, lot type and code, so
                    // saving the same lot twice does not create a duplicate.
                    var locatedLots = await _lotService.GetAllAsync(
                        new LotFilter
                        {
                            ProductId = lot.ProductId,
                            LotTypeId = lot.LotType.Id,
                            Code = lot.Code,
                        }
                    );

                    // Only a single match is reused. In that case the allocation keeps just its id
                    // and the in-memory lot is discarded.
                    if (locatedLots.Count == 1)
                    {
                        documentLineAllocation.Lot = null;
                        documentLineAllocation.LotId = locatedLots[0].Id!.Value;
                        continue;
                    }

                    // The new lot is saved through the lot service, and the allocation keeps only
                    // the resulting id.
                    var savedLot = await _lotService.SaveAsync(lot);
                    lot = savedLot;
                    documentLineAllocation.LotId = lot.Id!.Value;
                    documentLineAllocation.Lot = null;
                }
            }
        }

        /// <summary>
        /// Creates the handling units that allocations reference as new objects (no Id), stamping
        /// each with the document's date and series. When the document has a destination, it also
        /// gets a location code, a counter and an identifier. Allocations then switch from the
        /// object to its new id.
        /// </summary>
        private async Task AutoGenerateHandlingUnits(Document document)
        {
            var series = await _seriesRepository.GetAllAsync();
            // The document's series must exist; First throws otherwise.
            var documentSeries = series.First(s => s.Id == document.SeriesId);

            var locations = await _locationRepository.GetAllAsync();
            Location? destinationLocation = null;
            if (document.DestinationLocationId != null)
            {
                destinationLocation = locations.First(l => l.Id == document.DestinationLocationId);
            }

            // Line allocations and packaging-material allocations both count. A unit already
            // stored (non-null Id) is left alone.
            var allDocumentLineAllocations = document.DocumentLines!.SelectMany(dl => dl.DocumentLineAllocations ?? new());
            var allPackagingMaterialAllocations = document.PackagingMaterialAllocations ?? new();
            var packagingMaterialAllocationsWithTemporaryHandlingUnit = allPackagingMaterialAllocations.Where(pma => pma.DestinationHandlingUnit != null && pma.DestinationHandlingUnit.Id == null).ToList();
            var documentLineAllocationsWithTemporaryHandlingUnit = allDocumentLineAllocations.Where(dla => dla.DestinationHandlingUnit != null && dla.DestinationHandlingUnit.Id == null).ToList();
            // The two sources are merged and passed through Distinct, so a unit object shared by
            // several allocations is created once, according to the handling unit type's equality.
            var handlingUnitsToCreate = documentLineAllocationsWithTemporaryHandlingUnit.Select(dla => dla.DestinationHandlingUnit)
                .Concat(packagingMaterialAllocationsWithTemporaryHandlingUnit.Select(pma => pma.DestinationHandlingUnit)).Select(hu => hu!).Distinct().ToList();
            foreach (var handlingUnitToCreate in handlingUnitsToCreate)
            {
                handlingUnitToCreate.Date = document.Date;
                handlingUnitToCreate.SeriesId = documentSeries.Id;
                handlingUnitToCreate.SeriesCode = documentSeries.Code;
                handlingUnitToCreate.Series = null;
                if (destinationLocation != null)
                {
                    // The identifier is series code, location code, date as two-digit year, month
                    // and day, and the counter padded to four digits. For example, counter 7 ends
                    // in 0007. Without a destination, no code, counter or identifier is set.
                    handlingUnitToCreate.LocationCode = destinationLocation.Code;
                    // The counter is one more than the last counter the repository reports for
                    // this series, location and date, so counting restarts per combination.
                    var counter = await _handlingUnitRepository.GetLastCounterAsync(
                        documentSeries, destinationLocation, document.Date) + 1;
                    handlingUnitToCreate.Counter = counter;
                    // This counter and the primary keys can create concurrency problems
                    handlingUnitToCreate.HandlingUnitIdentifier =
                        handlingUnitToCreate.SeriesCode
                        + handlingUnitToCreate.LocationCode
                        + handlingUnitToCreate.Date.ToString("yyMMdd")
                        + counter.ToString("D4");
                }
                // Writing the generated Id back to the in-memory object is what lets the loops
                // below read it from every allocation that shares the unit.
                var handlingUnit = await _handlingUnitRepository.AddAsync(handlingUnitToCreate);
                handlingUnitToCreate.Id = handlingUnit.Id;
            }

            // Each allocation that referenced a new unit now holds only its foreign key, and the
            // object is dropped before the allocation is saved.
            foreach (var documentLineAllocation in documentLineAllocationsWithTemporaryHandlingUnit)
            {
                documentLineAllocation.DestinationHandlingUnitId = documentLineAllocation.DestinationHandlingUnit!.Id!.Value;
                documentLineAllocation.DestinationHandlingUnit = null;
            }

            foreach (var pma in packagingMaterialAllocationsWithTemporaryHandlingUnit)
            {
                pma.DestinationHandlingUnitId = pma.DestinationHandlingUnit!.Id!.Value;
                pma.DestinationHandlingUnit = null;
            }
        }

        /// <summary>
        /// Reconciles stored production-batch links with the incoming list. Stored rows whose Id is
        /// not in the incoming list are deleted, incoming rows without an Id are added, and the
        /// rest are updated. For example, stored A, B, C with incoming B and a new D deletes A and
        /// C, adds D and updates B.
        /// </summary>
        private async Task<List<DocumentProductionBatch>> SyncDocumentProductionBatches(
            Document document, List<DocumentProductionBatch> documentProductionBatches)
        {
            var recordsInDb = await _documentProductionBatchRepository.GetByDocumentIdAsync(document.Id!.Value);
            var recordsToAdd = documentProductionBatches.Where(ps => ps.Id == null).ToList();
            var recordsToUpdate = documentProductionBatches.Where(ps => ps.Id != null).ToList();
            // Only incoming items that already have Ids protect stored rows from deletion. An item
            // with an Id that is not stored is not deleted, and is passed to UpdateAsync.
            var recordsToDelete = recordsInDb.ExceptBy(recordsToUpdate.Select(ps => ps.Id), ps => ps.Id).ToList();

            var updatedDocumentProductionBatches = new List<DocumentProductionBatch>();
            foreach (var documentProductionBatch in recordsToDelete)
            {
                await _documentProductionBatchRepository.DeleteAsync(documentProductionBatch);
            }
            foreach (var documentProductionBatch in recordsToAdd)
            {
                documentProductionBatch.DocumentId = document.Id;
                var addedDocumentProductionBatch = await SaveDocumentProductionBatch(documentProductionBatch);
                updatedDocumentProductionBatches.Add(addedDocumentProductionBatch);
            }
            foreach (var documentProductionBatch in recordsToUpdate)
            {
                documentProductionBatch.DocumentId = document.Id;

                var updatedRecord = await SaveDocumentProductionBatch(documentProductionBatch);
                updatedDocumentProductionBatches.Add(updatedRecord);
            }

            return updatedDocumentProductionBatches;
        }

        /// <summary>
        /// Resolves the production batch object to its id and drops the back-reference to the
        /// document before writing. A null Id means add, anything else update.
        /// </summary>
        private async Task<DocumentProductionBatch> SaveDocumentProductionBatch(
            DocumentProductionBatch documentProductionBatch)
        {
            if (documentProductionBatch.ProductionBatch != null)
            {
                documentProductionBatch.ProductionBatchId = documentProductionBatch.ProductionBatch.Id!.Value;
                documentProductionBatch.ProductionBatch = null;
            }
            documentProductionBatch.Document = null; // To prevent loops

            if (documentProductionBatch.Id == null)
                documentProductionBatch = await _documentProductionBatchRepository.AddAsync(documentProductionBatch);
            else
                documentProductionBatch = await _documentProductionBatchRepository.UpdateAsync(documentProductionBatch);
            return documentProductionBatch;
        }

        /// <summary>
        /// Same reconcile rule as for production batches, applied to lines. Each line's allocations
        /// are reconciled in turn inside SaveDocumentLineAsync.
        /// </summary>
        private async Task SyncDocumentLines(Document document, List<DocumentLine> documentLines)
        {
            var documentLinesInDb = await _documentLineRepository.GetByDocumentIdAsync(document.Id!.Value);
            var documentLinesToAdd = documentLines.Where(ps => ps.Id == null).ToList();
            var documentLinesToUpdate = documentLines.Where(ps => ps.Id != null).ToList();
            var documentLinesToDelete = documentLinesInDb.ExceptBy(documentLinesToUpdate.Select(ps => ps.Id), ps => ps.Id).ToList();

            // Deletions run before additions and updates, so stored lines dropped by the client
            // are gone before the new set is written.
            foreach (var documentLine in documentLinesToDelete)
            {
                await _documentLineRepository.DeleteAsync(documentLine);
            }
            foreach (var documentLine in documentLinesToAdd)
            {
                documentLine.DocumentId = document.Id;
                await SaveDocumentLineAsync(documentLine);
            }
            foreach (var documentLine in documentLinesToUpdate)
            {
                documentLine.DocumentId = document.Id;

                // MAKE SURE THIS IS THE LAST STATEMENT IN THE FOREACH LOOP
                await SaveDocumentLineAsync(documentLine);
            }
        }

        /// <summary>
        /// Turns the line's navigations into ids, detaches its allocations, writes the line, and
        /// then syncs the allocations against the line's Id. Existing lines go through
        /// AddOrUpdateAsync rather than UpdateAsync.
        /// </summary>
        private async Task<DocumentLine> SaveDocumentLineAsync(DocumentLine documentLine)
        {
            if (documentLine.Product != null)
            {
                documentLine.ProductId = documentLine.Product.Id!.Value;
                documentLine.Product = null;
            }
            if (documentLine.ProductPackaging != null)
            {
                documentLine.ProductPackagingId = documentLine.ProductPackaging.Id!.Value;
                documentLine.ProductPackaging = null;
            }
            if (documentLine.UOM != null)
            {
                documentLine.UOMId = documentLine.UOM.Id!.Value;
                documentLine.UOM = null;
            }
            // The origin link is kept as an id, and the object is always cleared.
            // GetDocumentWithRelatedList later follows this id.
            if (documentLine.OriginDocumentLine != null)
            {
                documentLine.OriginDocumentLineId = documentLine.OriginDocumentLine.Id;
            }
            documentLine.OriginDocumentLine = null;
            if (documentLine.Document != null && documentLine.DocumentId == null)
            {
                documentLine.DocumentId = documentLine.Document.Id!.Value;
            }
            documentLine.Document = null; // To prevent loops
            // Allocations are held aside until the line is written, because new lines only get the
            // Id that the allocations must reference once they are written.
            var documentLineAllocations = documentLine.DocumentLineAllocations ?? new();
            documentLine.DocumentLineAllocations = null;

            if (documentLine.Id == null)
                documentLine = await _documentLineRepository.AddAsync(documentLine);
            else
                documentLine = await _documentLineRepository.AddOrUpdateAsync(documentLine);

            await SyncDocumentLineAllocations(documentLine, documentLineAllocations);
            return documentLine;
        }

        /// <summary>
        /// Same reconcile rule for the document's packaging-material allocations, with each one
        /// stamped with the document's id.
        /// </summary>
        private async Task SyncPackagingMaterialAllocations(
            Document document, List<PackagingMaterialAllocation> packagingMaterialAllocations)
        {
            var recordsInDb = await _packagingMaterialAllocationRepository.GetByDocumentIdAsync(document.Id!.Value);
            var itemsToAdd = packagingMaterialAllocations.Where(b => b.Id == null).ToList();
            var itemsToUpdate = packagingMaterialAllocations.Where(b => b.Id != null).ToList();
            var itemsToDelete = recordsInDb.ExceptBy(itemsToUpdate.Select(b => b.Id), b => b.Id).ToList();

            foreach (var packagingMaterialAllocation in itemsToDelete)
            {
                await _packagingMaterialAllocationRepository.DeleteAsync(packagingMaterialAllocation);
            }
            foreach (var packagingMaterialAllocation in itemsToAdd)
            {
                packagingMaterialAllocation.DocumentId = document.Id!.Value;
                await SavePackagingMaterialAllocationAsync(packagingMaterialAllocation);
            }
            foreach (var packagingMaterialAllocation in itemsToUpdate)
            {
                packagingMaterialAllocation.DocumentId = document.Id!.Value;

                // MAKE SURE THIS IS THE LAST STATEMENT IN THE FOREACH LOOP
                await SavePackagingMaterialAllocationAsync(packagingMaterialAllocation);
            }
        }

        /// <summary>
        /// Turns all navigations into ids, then refreshes the unit snapshot and base quantity from
        /// the stored unit. UOMId must resolve or the save throws. A null Id means add, anything
        /// else add-or-update.
        /// </summary>
        private async Task<PackagingMaterialAllocation> SavePackagingMaterialAllocationAsync(
            PackagingMaterialAllocation packagingMaterialAllocation)
        {
            packagingMaterialAllocation.Document = null;

            if (packagingMaterialAllocation.OriginLocation != null)
            {
                packagingMaterialAllocation.OriginLocationId = packagingMaterialAllocation.OriginLocation!.Id;
                packagingMaterialAllocation.OriginLocation = null;
            }
            if (packagingMaterialAllocation.DestinationLocation != null)
            {
                packagingMaterialAllocation.DestinationLocationId = packagingMaterialAllocation.DestinationLocation!.Id!.Value;
                packagingMaterialAllocation.DestinationLocation = null;
            }
            if (packagingMaterialAllocation.DestinationHandlingUnit != null)
            {
                packagingMaterialAllocation.DestinationHandlingUnitId = packagingMaterialAllocation.DestinationHandlingUnit!.Id!.Value;
                packagingMaterialAllocation.DestinationHandlingUnit = null;
            }
            if (packagingMaterialAllocation.Lot != null)
            {
                packagingMaterialAllocation.LotId = packagingMaterialAllocation.Lot!.Id!.Value;
                packagingMaterialAllocation.Lot = null;
            }
            if (packagingMaterialAllocation.OriginHandlingUnit != null)
            {
                packagingMaterialAllocation.OriginHandlingUnitId = packagingMaterialAllocation.OriginHandlingUnit!.Id!.Value;
                packagingMaterialAllocation.OriginHandlingUnit = null;
            }
            if (packagingMaterialAllocation.DestinationHandlingUnit != null)
            {
                packagingMaterialAllocation.DestinationHandlingUnitId = packagingMaterialAllocation.DestinationHandlingUnit!.Id!.Value;
                packagingMaterialAllocation.DestinationHandlingUnit = null;
            }
            if (packagingMaterialAllocation.UOM != null)
            {
                packagingMaterialAllocation.UOMId = packagingMaterialAllocation.UOM!.Id!.Value;
                packagingMaterialAllocation.UOM = null;
            }
            if (packagingMaterialAllocation.Product != null)
            {
                packagingMaterialAllocation.ProductId = packagingMaterialAllocation.Product!.Id!.Value;
                packagingMaterialAllocation.Product = null;
            }

            var uom = await _uomRepository.FindByIdAsync(packagingMaterialAllocation.UOMId!.Value) ?? throw new Exception("Unidade não encontrada (SavePackagingMaterialAllocationAsync)");
            packagingMaterialAllocation.UOMName = uom.Name;
            packagingMaterialAllocation.UOMAbbreviation = uom.Abbreviation;
            packagingMaterialAllocation.UOMFactor = uom.Factor;
            // For example, quantity 5 in a unit with factor 10 gives base quantity 50.
            packagingMaterialAllocation.BaseQuantity = packagingMaterialAllocation.Quantity * uom.Factor;

            if (packagingMaterialAllocation.Id == null)
                packagingMaterialAllocation = await _packagingMaterialAllocationRepository.AddAsync(packagingMaterialAllocation);
            else
                packagingMaterialAllocation = await _packagingMaterialAllocationRepository.AddOrUpdateAsync(packagingMaterialAllocation);
            return packagingMaterialAllocation;
        }

        /// <summary>
        /// Same reconcile rule for one line's allocations. Every kept or new allocation is
        /// re-stamped with the line's packaging, line id and document id.
        /// </summary>
        private async Task SyncDocumentLineAllocations(
            DocumentLine documentLine, List<DocumentLineAllocation> documentLineAllocations)
        {
            var recordsInDb = await _documentLineAllocationRepository.GetByDocumentLineIdAsync(documentLine.Id!.Value);
            var itemsToAdd = documentLineAllocations.Where(b => b.Id == null).ToList();
            var itemsToUpdate = documentLineAllocations.Where(b => b.Id != null).ToList();
            var itemsToDelete = recordsInDb.ExceptBy(itemsToUpdate.Select(b => b.Id), b => b.Id).ToList();

            foreach (var documentLineAllocation in itemsToDelete)
            {
                await _documentLineAllocationRepository.DeleteAsync(documentLineAllocation);
            }
            foreach (var documentLineAllocation in itemsToAdd)
            {
                // The line's packaging id is copied onto every allocation.
                // SaveDocumentLineAllocationAsync overrides it if the allocation carries its own
                // ProductPackaging object.
                documentLineAllocation.ProductPackagingId = documentLine.ProductPackagingId;
                documentLineAllocation.DocumentLineId = documentLine.Id!.Value;
                documentLineAllocation.DocumentId = documentLine.DocumentId!.Value;
                await SaveDocumentLineAllocationAsync(documentLineAllocation);
            }
            foreach (var documentLineAllocation in itemsToUpdate)
            {
                documentLineAllocation.ProductPackagingId = documentLine.ProductPackagingId;
                documentLineAllocation.DocumentLineId = documentLine.Id!.Value;
                documentLineAllocation.DocumentId = documentLine.DocumentId!.Value;

                // MAKE SURE THIS IS THE LAST STATEMENT IN THE FOREACH LOOP
                await SaveDocumentLineAllocationAsync(documentLineAllocation);
            }
        }

        /// <summary>
        /// Drops the back-references to document and line, turns every other navigation into an id,
        /// and writes the allocation. Unlike the document path, no unit snapshot is refreshed here;
        /// FillRedundantFields or UpdateFinishedProductLine set it earlier.
        /// </summary>
        private async Task<DocumentLineAllocation> SaveDocumentLineAllocationAsync(
            DocumentLineAllocation documentLineAllocation)
        {
            documentLineAllocation.Document = null;
            documentLineAllocation.DocumentLine = null;
            if (documentLineAllocation.OriginLocation != null)
            {
                documentLineAllocation.OriginLocationId = documentLineAllocation.OriginLocation!.Id;
                documentLineAllocation.OriginLocation = null;
            }
            if (documentLineAllocation.DestinationLocation != null)
            {
                documentLineAllocation.DestinationLocationId = documentLineAllocation.DestinationLocation!.Id!.Value;
                documentLineAllocation.DestinationLocation = null;
            }
            if (documentLineAllocation.DestinationHandlingUnit != null)
            {
                documentLineAllocation.DestinationHandlingUnitId = documentLineAllocation.DestinationHandlingUnit!.Id!.Value;
                documentLineAllocation.DestinationHandlingUnit = null;
            }
            if (documentLineAllocation.Lot != null)
            {
                documentLineAllocation.LotId = documentLineAllocation.Lot!.Id!.Value;
                documentLineAllocation.Lot = null;
            }
            if (documentLineAllocation.OriginHandlingUnit != null)
            {
                documentLineAllocation.OriginHandlingUnitId = documentLineAllocation.OriginHandlingUnit!.Id!.Value;
                documentLineAllocation.OriginHandlingUnit = null;
            }
            if (documentLineAllocation.DestinationHandlingUnit != null)
            {
                documentLineAllocation.DestinationHandlingUnitId = documentLineAllocation.DestinationHandlingUnit!.Id!.Value;
                documentLineAllocation.DestinationHandlingUnit = null;
            }
            if (documentLineAllocation.UOM != null)
            {
                documentLineAllocation.UOMId = documentLineAllocation.UOM!.Id!.Value;
                documentLineAllocation.UOM = null;
            }
            if (documentLineAllocation.Product != null)
            {
                documentLineAllocation.ProductId = documentLineAllocation.Product!.Id!.Value;
                documentLineAllocation.Product = null;
            }
            if (documentLineAllocation.ProductPackaging != null)
            {
                documentLineAllocation.ProductPackagingId = documentLineAllocation.ProductPackaging!.Id!.Value;
                documentLineAllocation.ProductPackaging = null;
            }
            // An explicit ProductionBatchId wins over the attached batch object. The object is
            // dropped either way.
            if (documentLineAllocation.ProductionBatch != null)
            {
                if (documentLineAllocation.ProductionBatchId == null)
                {
                    documentLineAllocation.ProductionBatchId = documentLineAllocation.ProductionBatch.Id!.Value;
                }
                documentLineAllocation.ProductionBatch = null;
            }

            if (documentLineAllocation.Id == null)
                documentLineAllocation = await _documentLineAllocationRepository.AddAsync(documentLineAllocation);
            else
                documentLineAllocation = await _documentLineAllocationRepository.AddOrUpdateAsync(documentLineAllocation);
            return documentLineAllocation;
        }

        /// <summary>
        /// Keeps the finished-product line of an OP document in step with its complete production
        /// batches. Each complete batch gets one allocation on that line, tied to a
        /// finished-product lot that is found or created. Allocation quantities follow the batch
        /// quantities, and the line quantity is their sum. It changes only the in-memory
        /// documentLines list; SyncDocumentLines writes it.
        /// </summary>
        private async Task UpdateFinishedProductLine(System.Guid documentId, List<DocumentLine> documentLines)
        {
            // The header is reloaded from the database with its destination, product, packaging
            // and series, because the in-memory copy had its navigations cleared before being
            // written.
            var document = await _documentRepository.FindByIdAsync(
                documentId, ["DestinationLocation", "Product", "ProductPackaging", "Series"]) ?? throw new Exception("Documento inválido");
            var productionBatches = await _documentProductionBatchRepository.GetByDocumentIdAsync(
                documentId, [
                    "ProductionBatch",
                    "ProductionBatch.Series",
                    "ProductionBatch.EggProductionSystem",
                    "ProductionBatch.PackingCenterLocation"]);
            foreach (var documentProductionBatch in productionBatches)
            {
                var productionBatch = documentProductionBatch.ProductionBatch ?? throw new Exception("Lote de produção inválido");
                // Incomplete batches are skipped with a console message, so they get no allocation
                // and do not count in the line total.
                if (!ProductionBatchUtil.IsComplete(productionBatch))
                {
                    Console.WriteLine($"!IsProductionBatchComplete: {productionBatch.Id} - {productionBatch.LotSequenceNumber}");
                    continue;
                }

                // Product, packaging and destination are required once any batch is complete, and
                // a missing one throws.
                ArgumentNullException.ThrowIfNull(document.Product);
                ArgumentNullException.ThrowIfNull(document.ProductPackaging);
                ArgumentNullException.ThrowIfNull(document.DestinationLocation);

                var baseUnitUom = await _uomRepository.FindByIdAsync(UOM.BaseUnitId);
                // Only the first finished-product line is used. If there is none, one is created
                // in the base unit with the batch quantity as a starting value.
                var finishedProductLine = documentLines.FirstOrDefault(dl => dl.DocumentLineType == DocumentLineType.FinishedProduct);
                if (finishedProductLine == null)
                {
                    Console.WriteLine($"UpdateFinishedProductLine - finishedProductLine is null");
                    finishedProductLine = new DocumentLine
                    {
                        DocumentLineType = DocumentLineType.FinishedProduct,
                        Product = document.Product,
                        ProductPackaging = document.ProductPackaging,
                        UOM = baseUnitUom,
                        Quantity = documentProductionBatch.Quantity,
                    };
                    documentLines.Add(finishedProductLine);
                }

                finishedProductLine.DocumentLineAllocations ??= new List<DocumentLineAllocation>();
                // An allocation already tied to this batch is reused, so re-saving the document
                // updates quantities instead of adding allocations.
                var documentLineAllocation = finishedProductLine.DocumentLineAllocations
                    .FirstOrDefault(dla => dla.ProductionBatchId == productionBatch.Id);
                if (documentLineAllocation == null)
                {
                    // An existing finished-product lot is matched by product, packing center,
                    // document date and the batch's lot sequence number. The batch must have a
                    // packing center loaded.
                    var productionLots = await _lotService.GetAllAsync(
                        new LotFilter
                        {
                            LotTypeId = LotType.FinishedProductId,
                            ProductId = document.Product.Id,
                            PackingCenterLocationId = productionBatch.PackingCenterLocation!.Id,
                            ProductionDate = document.Date,
                            SequenceNumber = productionBatch.LotSequenceNumber
                        },
                        ["TradeLot"]);
                    Console.WriteLine($"UpdateFinishedProductLine - productionLots.Count: {productionLots.Count}");

                    // Two or more matching lots are ambiguous and stop the save.
                    if (productionLots.Count > 1)
                    {
                        throw new Exception("Mais que um lote de produção encontrado para o produto.");
                    }

                    Lot productionLot;
                    if (productionLots.Count == 1)
                    {
                        productionLot = productionLots.First();
                    }
                    else
                    {
                        // With no lot found, the trade lot is looked up by the batch's trade-lot
                        // code and added when absent, then a new lot is built from the batch and
                        // the document and saved.
                        var tradeLot = await _tradeLotRepository.FindByCodeAsync(productionBatch.TradeLotCode, null);
                        if (tradeLot == null)
                        {
                            tradeLot = new TradeLot
                            {
                                Code = productionBatch.TradeLotCode,
                                ProductionDate = document.Date,
                                EggProducerTypeCode = default
                            };
                            tradeLot = await _tradeLotRepository.AddAsync(tradeLot);
                        }
                        productionLot = new Lot
                        {
                            Series = document.Series,
                            Code = productionBatch.BatchCode,
                            ProductionDate = document.Date,
                            SequenceNumber = productionBatch.LotSequenceNumber,
                            LotType = await _lotTypeRepository.FindByIdAsync(LotType.FinishedProductId),
                            PackingCenterLocation = productionBatch.PackingCenterLocation,
                            EggProductionSystem = productionBatch.EggProductionSystem,
                            EggProducerCode = productionBatch.EggProducerCode,
                            LayDate = productionBatch.LayDate,
                            BestBeforeDate = productionBatch.BestBeforeDate,
                            Product = document.Product,
                            TradeLot = tradeLot
                        };
                        productionLot = await _lotService.SaveAsync(productionLot);
                    }
                    Console.WriteLine($"UpdateFinishedProductLine - ProductionLot: " + productionLot.Code);
                    Console.WriteLine($"UpdateFinishedProductLine - TradeLot: " + productionLot.TradeLot?.Code);

                    // New allocations move goods from the production location to the document's
                    // destination. They hold navigation objects, which the line and allocation
                    // save methods turn into ids.
                    var productionLocation = await _locationRepository.FindByIdAsync(
                        Location.ProductionId);
                    documentLineAllocation = new DocumentLineAllocation
                    {
                        Product = document.Product,
                        UOM = baseUnitUom,
                        Lot = productionLot,
                        Quantity = finishedProductLine.Quantity,
                        OriginLocation = productionLocation,
                        DestinationLocation = document.DestinationLocation,
                        ProductionBatch = productionBatch
                    };
                    finishedProductLine.DocumentLineAllocations.Add(documentLineAllocation);
                }

                // Allocation quantities always follow the batch quantity. For example, batches of
                // 120 and 80 give allocations of 120 and 80 and a line quantity of 200, and base
                // quantities are those values times the base unit factor.
                documentLineAllocation.Quantity = documentProductionBatch.Quantity;
                documentLineAllocation.BaseQuantity = documentLineAllocation.Quantity * baseUnitUom!.Factor;
                finishedProductLine.Quantity = finishedProductLine.DocumentLineAllocations.Sum(
                    dla => dla.Quantity);
                finishedProductLine.BaseQuantity = finishedProductLine.Quantity * baseUnitUom.Factor;
            }
        }

        // Unique time sync methods
        public async Task<Document> SyncAsync(Document document)
        {
            // Writes a document received from another copy with its lines and packaging-material
            // allocations. A stored document is replaced only when the incoming UpdatedAt is
            // strictly later. It writes through the repository directly and skips validation,
            // snapshots, numbering, lots, handling units, the status-change record and events.
            if (document.DocumentLines == null) throw new Exception("Documento sem linhas");

            var documentLines = document.DocumentLines.ToList();
            document.DocumentLines = null;
            var packagingMaterialAllocations = document.PackagingMaterialAllocations ?? new();
            document.PackagingMaterialAllocations = null;

            var loadProperties = new string[] { "DocumentLines", "DocumentLines.DocumentLineAllocations", "PackagingMaterialAllocations" };
            var serverDocument = await FindByIdAsync(document.Id!.Value, loadProperties);
            if (serverDocument != null) // Existing document on the server - Update
            {
                // For example, incoming and stored timestamps that are equal keep the stored copy.
                // The stored document, loaded with its lines, allocations and packaging
                // allocations, is returned instead.
                if (document.UpdatedAt <= serverDocument.UpdatedAt) return serverDocument; // Do not save if the client is oudated
                // Incoming documents must carry an Id; a missing one throws at the lookup above.
                // An unknown Id is inserted with that Id kept.
                document = await _documentRepository.UpdateAsync(document);
            }
            else // Create document on the server
            {
                document = await _documentRepository.AddAsync(document);
            }
            // Children are reconciled by the same rules as in a normal save, so stored lines and
            // allocations missing from the incoming document are deleted.
            await SyncDocumentLines(document, documentLines);
            await SyncPackagingMaterialAllocations(document, packagingMaterialAllocations);
            return document;
        }

        /// <summary>
        /// Syncs a batch inside one transaction when none is active, so one failing document rolls
        /// back every document written before it. Stale documents still appear in the result as
        /// their stored copies.
        /// </summary>
        public override async Task<List<Document>> SyncManyAsync(List<Document> documents)
        {
            using var transaction = _dbContext.Database.CurrentTransaction == null
                ? await _dbContext.Database.BeginTransactionAsync()
                : null;
            try
            {
                var result = new List<Document>();
                foreach (var document in documents)
                {
                    // Results keep the input order, one entry per input document.
                    var updatedDocument = await SyncAsync(document);
                    result.Add(updatedDocument);
                }
                if (transaction != null) await transaction.CommitAsync();
                return result;
            }
            catch
            {
                if (transaction != null) await transaction.RollbackAsync();
                throw;
            }
        }
    }
}
