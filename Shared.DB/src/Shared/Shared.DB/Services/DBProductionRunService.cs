/*
 * Saves production runs together with their batches, run products and supplies in one database
 * transaction, and records produced units against production orders. Before each write, every
 * loaded reference is replaced by its id and the navigation property is cleared. Each child list
 * is then synced against what is stored: missing records are deleted, records without an id are
 * added, and the rest are updated. SaveAsync validates the run and raises a created or updated
 * event once the transaction has committed. The increment path takes an egg grader id and a GTIN,
 * adds one unit to the production order document of the current batch, spreads the fresh-egg and
 * packing-material use over document line allocations, and saves it all in a single transaction
 * under a process-wide lock.
 */
using Shared.Common;
using Shared.Common.Models;
using Shared.Common.Services;
using Shared.Common.Validators;
using Shared.Data.Entities;
using Shared.Data.Enums;
using Shared.Data.Exceptions;
using Shared.Data.Filters;
using Shared.Data.Models;
using Shared.DB.Interfaces;
using Shared.Events;
using Shared.Events.Interfaces;
using Shared.Interfaces;
using Shared.Util;

namespace Shared.DB.Services;

/// <summary>
/// Builds on the base entity service, which supplies _dbContext and _entityEventStore. SaveAsync is
/// overridden to add validation and event raising around the transactional save.
/// </summary>
public class DBProductionRunService : DBBaseEntityService<ProductionRun>, IProductionRunService
{
	/// <summary>
	/// Document, location, lot type and product services are used only by the increment path: they
	/// load the production order, the production receive location, the raw-egg lot type and the
	/// raw-egg product.
	/// </summary>
	private readonly IDocumentService _documentService;
	private readonly ILocationService _locationService;
	private readonly ILotTypeService _lotTypeService;
	private readonly IProductService _productService;
	
	/// <summary>
	/// Child repositories serve both the sync steps of _saveAsync and the final run-product update
	/// of the increment. The replenishment service picks the stock sources that each produced unit
	/// draws from.
	/// </summary>
	private readonly IProductionBatchRepository _productionBatchRepository;
	private readonly ProductionReplenishmentService _productionReplenishmentService;
	private readonly IProductionRunRepository _productionRunRepository;
	private readonly IProductionRunProductRepository _productionRunProductRepository;
	private readonly IProductionRunSupplyRepository _productionRunSupplyRepository;
	/// <summary>
	/// Only used to load the base unit UOM, which is attached to origin lines and egg allocations.
	/// </summary>
	private readonly IUOMService _uomService;
	
	/// <summary>
	/// Created per service instance rather than injected. SaveAsync runs it before anything is
	/// written.
	/// </summary>
	private readonly ProductionRunValidator _productionRunValidator = new();

	public DBProductionRunService(
		Shared.Data.DbContexts.AppDbContext dbContext,
		IDocumentService documentService,
		ILocationService locationService,
		ILotTypeService lotTypeService,
		IProductService productService,
		
		IProductionBatchRepository productionBatchRepository,
		ProductionReplenishmentService productionReplenishmentService,
		IProductionRunRepository productionRunRepository,
		IProductionRunProductRepository productionRunProductRepository,
		IProductionRunSupplyRepository productionRunSupplyRepository,
		IUOMService uomService,
		IEntityEventStore entityEventStore
	) : base(
		dbContext,
		productionRunRepository,
		entityEventStore
	)
	{
		_documentService = documentService;
		_locationService = locationService;
		_lotTypeService = lotTypeService;
		_productService = productService;
		
		_productionBatchRepository = productionBatchRepository;
		_productionReplenishmentService = productionReplenishmentService;
		_productionRunRepository = productionRunRepository;
		_productionRunProductRepository = productionRunProductRepository;
		_productionRunSupplyRepository = productionRunSupplyRepository;
		_uomService = uomService;
	}

	/// <summary>
	/// Returns null when the grader has no unfinished run; the increment path turns that null into
	/// ProductionRunNotFoundException.
	/// </summary>
	public async Task<ProductionRun?> FindUnfinishedByEggGraderIdAsync(Guid eggGraderId, string[]? includes = null)
	{
		return await _productionRunRepository.FindUnfinishedByEggGraderIdAsync(eggGraderId, includes);
	}

	public async Task<List<ProductionRun>> GetUnfinishedAsync(string[]? includes = null)
	{
		return await _productionRunRepository.GetUnfinishedAsync(includes);
	}

	/// <summary>
	/// If validation fails, it throws before any database work, with the validator's reason in the
	/// message. On success the run is saved with all its children, and one event matching the kind
	/// of save is raised.
	/// </summary>
	public override async Task<ProductionRun> SaveAsync(ProductionRun productionRun)
	{
		var validity = _productionRunValidator.Validate(productionRun);
		if (!validity.IsValid)
		{
			throw new Exception($"Ciclo produção inválido: {validity.Reason}");
		}
		// Captured before saving, because after _saveAsync the run carries an id (the child sync
		// steps depend on it), so checking afterwards could not tell a create from an update.
		var isNew = !productionRun.Id.HasValue;
		
		var entityReturned = await _saveAsync(productionRun);
		
		if (isNew)
		{
			// Events are raised only after _saveAsync has committed its transaction, so handlers
			// see data that is already stored.
			await _entityEventStore.Raise(new EntityCreatedEvent<ProductionRun>(entityReturned));
		}
		else
		{
			await _entityEventStore.Raise(new EntityUpdatedEvent<ProductionRun>(entityReturned));
		}

		return entityReturned;
	}
	
	/// <summary>
	/// Works on the caller's instance: its navigation properties and child collections are set to
	/// null during the save, and the repository's returned run is what comes back. Writes happen in
	/// this order: parent, batches, products, supplies. Any exception rolls back the whole set and
	/// is rethrown.
	/// </summary>
	private async Task<ProductionRun> _saveAsync(ProductionRun productionRun)
	{
		// Each block keeps only the foreign key and clears the object, so the parent write carries
		// ids rather than related entity graphs. A null reference leaves the existing id
		// untouched.
		if (productionRun.EggProductionSystem != null)
		{
			productionRun.EggProductionSystemId = productionRun.EggProductionSystem.Id;
			productionRun.EggProductionSystem = null;
		}

		if (productionRun.OriginLocation != null)
		{
			productionRun.OriginLocationId = productionRun.OriginLocation.Id;
			productionRun.OriginLocation = null;
		}

		if (productionRun.DestinationLocation != null)
		{
			productionRun.DestinationLocationId = productionRun.DestinationLocation.Id;
			productionRun.DestinationLocation = null;
		}
		
		if (productionRun.EggGrader != null)
		{
			productionRun.EggGraderId = productionRun.EggGrader.Id;
			productionRun.EggGrader = null;
		}
		
		if (productionRun.ProductionRunStatus != null)
		{
			productionRun.ProductionRunStatusId = productionRun.ProductionRunStatus.Id;
			productionRun.ProductionRunStatus = null;
		}
		
		if (productionRun.PackingCenterLocation != null)
		{
			productionRun.PackingCenterLocationId = productionRun.PackingCenterLocation.Id;
			productionRun.PackingCenterLocation = null;
		}

		// Flattening above is in-memory only, so the transaction covers just the repository calls
		// that follow.
		using var transaction = await _dbContext.Database.BeginTransactionAsync();
		try
		{

			// Child lists are detached before the parent write and synced on their own afterwards.
			// A null collection counts as empty, which makes the sync delete every stored child of
			// that kind.
			var productionBatches = productionRun.ProductionBatches ?? [];
			productionRun.ProductionBatches = null;
			
			var productionRunProducts = productionRun.ProductionRunProducts ?? [];
			productionRun.ProductionRunProducts = null;
			
			var productionRunSupplies = productionRun.ProductionRunSupplies ?? [];
			productionRun.ProductionRunSupplies = null;
			
			// Save or update the main productionRun.
			if (productionRun.Id == null)
			{
				productionRun = await _productionRunRepository.AddAsync(productionRun);
			}
			else
			{
				productionRun = await _productionRunRepository.UpdateAsync(productionRun);
			}
			
			// Children are synced after the parent write because each sync reads productionRun.Id
			// to find stored rows and to set ProductionRunId.
			await SyncProductionBatches(productionRun, productionBatches);
			await SyncProductionRunProducts(productionRun, productionRunProducts);
			await SyncProductionRunSupplies(productionRun, productionRunSupplies);

			await transaction.CommitAsync();
			return productionRun;
		}
		catch
		{
			await transaction.RollbackAsync();
			throw;
		}
	}
	
	/// <summary>
	/// Compares the incoming batches with those stored for the run. Example: stored {A,B,C} and
	/// incoming {B with id, X without id} deletes A and C, adds X and updates B. Deletes run before
	/// adds and updates.
	/// </summary>
	private async Task SyncProductionBatches(ProductionRun productionRun, List<ProductionBatch> productionBatches)
	{
		var existingProductionBatches = await _productionBatchRepository.GetByProductionRunIdAsync(productionRun.Id!.Value);
		
		var recordsToAdd = productionBatches.Where(ps => ps.Id == null).ToList();
		var recordsToUpdate = productionBatches.Where(ps => ps.Id != null).ToList();
		// Records are removed when their id is not among the incoming ids. An incoming record
		// whose id is not stored is still sent to UpdateAsync, not AddAsync.
		var recordsToRemove = existingProductionBatches.ExceptBy(recordsToUpdate.Select(ps => ps.Id), cps => cps.Id)
			.ToList();
		
		foreach (var recordToRemove in recordsToRemove)
		{
			await _productionBatchRepository.DeleteAsync(recordToRemove);
		}
		
		foreach (var productionBatch in recordsToAdd)
		{
			// The run id is set here rather than in SaveProductionBatchAsync, so outside callers
			// of that public method must set ProductionRunId themselves.
			productionBatch.ProductionRunId = productionRun.Id;
			await SaveProductionBatchAsync(productionBatch);
		}
		
		foreach (var productionBatch in recordsToUpdate)
		{
			productionBatch.ProductionRunId = productionRun.Id;
			await SaveProductionBatchAsync(productionBatch);
		}
	}
	
	/// <summary>
	/// Always clears the back-reference to the run, so only ProductionRunId links the batch.
	/// Series, packing center and egg production system are then flattened to ids.
	/// </summary>
	public async Task SaveProductionBatchAsync(ProductionBatch productionBatch)
	{
		productionBatch.ProductionRun = null;
		
		if (productionBatch.Series != null)
		{
			productionBatch.SeriesId = productionBatch.Series.Id;
			productionBatch.Series = null;
		}

		if (productionBatch.PackingCenterLocation != null)
		{
			productionBatch.PackingCenterLocationId = productionBatch.PackingCenterLocation.Id;
			productionBatch.PackingCenterLocation = null;
		}

		if (productionBatch.EggProductionSystem != null)
		{
			productionBatch.EggProductionSystemId = productionBatch.EggProductionSystem.Id;
			productionBatch.EggProductionSystem = null;
		}
		
		// Add or update is chosen by whether the batch has an id, the same split the sync step
		// used.
		if (productionBatch.Id == null)
		{
			await _productionBatchRepository.AddAsync(productionBatch);
		}
		else
		{
			await _productionBatchRepository.UpdateAsync(productionBatch);
		}
	}
	
	/// <summary>
	/// Same delete, add, update diff as the batch sync, applied to run products matched by id.
	/// </summary>
	private async Task SyncProductionRunProducts(ProductionRun productionRun,
		List<ProductionRunProduct> productionRunProducts)
	{
		var existingProductionRunProducts = await _productionRunProductRepository.GetByProductionRunIdAsync(productionRun.Id!.Value);
		
		var recordsToAdd = productionRunProducts.Where(ps => ps.Id == null).ToList();
		var recordsToUpdate = productionRunProducts.Where(ps => ps.Id != null).ToList();
		var recordsToRemove = existingProductionRunProducts.ExceptBy(recordsToUpdate.Select(ps => ps.Id), cps => cps.Id)
			.ToList();
		
		foreach (var recordToRemove in recordsToRemove)
		{
			await _productionRunProductRepository.DeleteAsync(recordToRemove);
		}
		
		foreach (var productionRunProduct in recordsToAdd)
		{
			productionRunProduct.ProductionRunId = productionRun.Id;
			await SaveProductionRunProductAsync(productionRunProduct);
		}
		
		foreach (var productionRunProduct in recordsToUpdate)
		{
			productionRunProduct.ProductionRunId = productionRun.Id;
			await SaveProductionRunProductAsync(productionRunProduct);
		}
	}
	
	/// <summary>
	/// Flattens the order document, product, BOM, packaging and production state to their ids, then
	/// adds or updates. ProductionRunId must already be set by the caller.
	/// </summary>
	public async Task SaveProductionRunProductAsync(ProductionRunProduct productionRunProduct)
	{
		if (productionRunProduct.ProductionOrderDocument != null)
		{
			productionRunProduct.ProductionOrderDocumentId = productionRunProduct.ProductionOrderDocument.Id;
			productionRunProduct.ProductionOrderDocument = null;
		}

		if (productionRunProduct.Product != null)
		{
			productionRunProduct.ProductId = productionRunProduct.Product.Id;
			productionRunProduct.Product = null;
		}
		
		if (productionRunProduct.BOM != null)
		{
			productionRunProduct.BOMId = productionRunProduct.BOM.Id;
			productionRunProduct.BOM = null;
		}

		if (productionRunProduct.ProductPackaging != null)
		{
			productionRunProduct.ProductPackagingId = productionRunProduct.ProductPackaging.Id;
			productionRunProduct.ProductPackaging = null;
		}

		if (productionRunProduct.ProductionState != null)
		{
			productionRunProduct.ProductionStateId = productionRunProduct.ProductionState.Id;
			productionRunProduct.ProductionState = null;
		}
		
		if (productionRunProduct.Id == null)
		{
			await _productionRunProductRepository.AddAsync(productionRunProduct);
		}
		else
		{
			await _productionRunProductRepository.UpdateAsync(productionRunProduct);
		}
	}
	
	/// <summary>
	/// Same delete, add, update diff as the batch sync, applied to run supplies matched by id.
	/// </summary>
	private async Task SyncProductionRunSupplies(ProductionRun productionRun, List<ProductionRunSupply> productionRunSupplies)
	{
		var existingProductionRunSupplies = await _productionRunSupplyRepository.GetByProductionRunIdAsync(productionRun.Id!.Value);
		
		var recordsToAdd = productionRunSupplies.Where(ps => ps.Id == null).ToList();
		var recordsToUpdate = productionRunSupplies.Where(ps => ps.Id != null).ToList();
		var recordsToRemove = existingProductionRunSupplies.ExceptBy(recordsToUpdate.Select(ps => ps.Id), cps => cps.Id)
			.ToList();
		
		foreach (var recordToRemove in recordsToRemove)
		{
			await _productionRunSupplyRepository.DeleteAsync(recordToRemove);
		}

		foreach (var productionRunSupply in recordsToAdd)
		{
			productionRunSupply.ProductionRunId = productionRun.Id;
			await SaveProductionRunSupplyAsync(productionRunSupply);
		}
		
		foreach (var productionRunSupply in recordsToUpdate)
		{
			productionRunSupply.ProductionRunId = productionRun.Id;
			await SaveProductionRunSupplyAsync(productionRunSupply);
		}
	}
	
	/// <summary>
	/// Flattens the egg production system, pavillion, supplier, lot and supply status to their ids
	/// before the add or update.
	/// </summary>
	public async Task SaveProductionRunSupplyAsync(ProductionRunSupply productionRunSupply)
	{
		if (productionRunSupply.EggProductionSystem != null)
		{
			productionRunSupply.EggProductionSystemId = productionRunSupply.EggProductionSystem.Id;
			productionRunSupply.EggProductionSystem = null;
		}
		
		if (productionRunSupply.Pavillion != null)
		{
			productionRunSupply.PavillionId = productionRunSupply.Pavillion.Id;
			productionRunSupply.Pavillion = null;
		}

		if (productionRunSupply.Supplier != null)
		{
			productionRunSupply.SupplierId = productionRunSupply.Supplier.Id;
			productionRunSupply.Supplier = null;
		}

		if (productionRunSupply.Lot != null)
		{
			productionRunSupply.LotId = productionRunSupply.Lot.Id;
			productionRunSupply.Lot = null;
		}

		if (productionRunSupply.ProductionRunSupplyStatus != null)
		{
			productionRunSupply.ProductionRunSupplyStatusId = productionRunSupply.ProductionRunSupplyStatus.Id;
			productionRunSupply.ProductionRunSupplyStatus = null;
		}
		
		if (productionRunSupply.Id == null)
		{
			await _productionRunSupplyRepository.AddAsync(productionRunSupply);
		}
		else
		{
			await _productionRunSupplyRepository.UpdateAsync(productionRunSupply);
		}
	}

	/// <summary>
	/// Static with a single slot, so only one increment runs at a time across every instance of
	/// this service in the process. It does not coordinate separate processes.
	/// </summary>
	private static readonly SemaphoreSlim _incrementGate = new(1, 1);
	public async Task<ProductionRun> IncrementProductionRunProductQuantityByEggGraderIdAsync(Guid eggGraderId, string gtin) 
	{
		// Acquired before the transaction begins, so the lock is held until commit or rollback.
		// The outer finally releases it even when beginning the transaction throws.
		await _incrementGate.WaitAsync();
		try
		{
			using var transaction = await _dbContext.Database.BeginTransactionAsync();

			try
			{
				// Loads the grader's unfinished run with the includes the model and the allocation
				// logic below read.
				var productionRun = await FindUnfinishedByEggGraderIdAsync(eggGraderId,
					ProductionRunUtil.Includes);
				if (productionRun == null)
				{
					throw new ProductionRunNotFoundException("ProductionRun not found.");
				}

				// The model decides which batch is current. Any failure from here on rolls back
				// and leaves nothing changed.
				var productionRunModel = new ProductionRunModel(productionRun);
				
				var currentProductionBatchModel = productionRunModel.CurrentProductionBatch;
				if (currentProductionBatchModel == null)
				{
					throw new ProductionBatchNotFoundException("Current ProductionBatch not found.");
				}

				var currentProductionBatch = currentProductionBatchModel.GetEntity();
				if (!ProductionBatchUtil.IsComplete(currentProductionBatch))
				{
					throw new Exception("Current ProductionBatch is incomplete.");
				}
				
				// Picks run products by the GTIN of their packaging. When several match, only the
				// first is used.
				var productionRunProductEntities = (productionRun.ProductionRunProducts ?? [])
					.Where(prp => prp.ProductPackaging?.GTIN == gtin);
				if (productionRunProductEntities == null || productionRunProductEntities.Count() == 0)
				{
					throw new ProductionRunProductNotFoundException();
				}

				var productionRunProductModel = new ProductionRunProductModel(productionRunProductEntities.First());
				if (productionRunProductModel.ProductionOrderDocument == null)
				{
					throw new ProductionOrderNotFoundException();
				}

				// The document is reloaded through the document service with its order includes
				// instead of using the copy attached to the run product.
				var document = await _documentService.FindByIdAsync(
					productionRunProductModel.ProductionOrderDocument.Id!.Value, DocumentUtil.DocumentOPIncludes);
				if (document == null)
				{
					throw new ProductionOrderNotFoundException();
				}
				
				// Each document keeps one batch link per production batch. It is created with zero
				// quantity on that batch's first unit, then increased like an existing one.
				document.DocumentProductionBatches ??= [];
				var documentProductionBatch = document.DocumentProductionBatches
					.FirstOrDefault(dpb => dpb.ProductionBatchId == currentProductionBatch.Id);
				
				if (documentProductionBatch == null)
				{
					documentProductionBatch = new DocumentProductionBatch
					{
						DocumentId = document.Id,
						ProductionBatchId = currentProductionBatch.Id,
						Quantity = decimal.Zero
					};
					document.DocumentProductionBatches.Add(documentProductionBatch);
				}
				
				Console.WriteLine($"Increment - BatchCode: {currentProductionBatch.BatchCode}");
				Console.WriteLine($"Increment - TradeLot: {currentProductionBatch.TradeLotCode}");
				
				document.DocumentLines ??= [];
				
				// Each call records exactly one unit, both on the document total and on the
				// current batch link.
				document.QuantityProduced += decimal.One;
				documentProductionBatch.Quantity += decimal.One;

				// Replenishments are worked out for this run product. Those whose product type
				// code is rawegg are the licensed egg sources that share the fresh-egg use.
				var replenishmentProductModels = await _productionReplenishmentService.CalculateReplenishmentsAsync(
					new ProductionRunModel(productionRun),
					productionRunProductModel.Id
				);
				
				var licensedProductReplenishments = replenishmentProductModels.Where(r => r.Product.ProductType.Code == "rawegg").ToList();
				
				// This count is the divisor for the egg share. It starts as the number of raw-egg
				// replenishments and grows by the matching accumulator supplies. Every source that
				// later receives a share is counted here, so the divisor is at least one whenever
				// it is used.
				var licensedProductCount = licensedProductReplenishments.Count();
				
				var unitUOM = await _uomService.FindByIdAsync(UOM.BaseUnitId);
				// One produced unit uses originQuantity times packagingMultiplier base units of
				// egg. Example: BOM fresh-egg quantity 1 and packaging quantity 12 gives 12;
				// either factor stays 1 when its BOM or packaging is missing.
				var originQuantity = decimal.One;
				var packagingMultiplier = decimal.One;
				if (productionRunProductModel.ProductPackaging != null)
					packagingMultiplier = productionRunProductModel.ProductPackaging.Quantity;
				if (productionRunProductModel.BOM != null)
					originQuantity = productionRunProductModel.BOM.FreshEggQuantity;

				// A document has a single origin line. When it is first created, its ordered
				// quantity is the per-unit egg use times the planned quantity: 12 × 100 planned =
				// 1200. Its quantity is always recomputed from the allocations.
				DocumentLine? originDocumentLine = document.DocumentLines
					.FirstOrDefault(dl => dl.DocumentLineType == DocumentLineType.Origin);
				if (originDocumentLine == null)
				{
					originDocumentLine = new DocumentLine
					{
						DocumentLineType = DocumentLineType.Origin,
						OrderedQuantity = originQuantity * packagingMultiplier * document.QuantityPlanned,
						DocumentId = document.Id,
						UOMId = UOM.BaseUnitId,
						UOM = unitUOM!,
						Quantity = decimal.Zero,
					};
					document.DocumentLines.Add(originDocumentLine);
				}
				
				originDocumentLine.DocumentLineAllocations ??= [];
				
				if (productionRunModel.EggGrader == null) throw new ArgumentException("ProductionRunModel must have an EggGrader defined.");
				var eggGraderModel = new EggGraderModel(productionRunModel.EggGrader);
				
				// Keeps the tracks whose lanes overlap the product's lanes. Example: mappings
				// {1:[1,2], 2:[3,4]} with product lanes [2] give tracks [1]. With no such track
				// the increment fails.
				var trackLaneMappings = eggGraderModel.TrackLaneMappings.Where(kvp => kvp.Value.Intersect(productionRunProductModel.Lanes).Any());
				var trackIdsFromEggGrader = trackLaneMappings.Select(kvp => kvp.Key).ToList();

				if (!trackIdsFromEggGrader.Any()) throw new Exception("EggGrader does not have any TrackGroupLaneMappings defined.");

				var productionRunSupplies = productionRunModel.ProductionRunSupplies ?? [];

				// Every allocation made below uses this production location as its destination.
				var receiveLocation = await _locationService.FindByIdAsync(Location.ProductionId);
				// Uses exactly the same test as the allocation loop below (active status,
				// Accumulator infeed, a zone among the tracks), so both agree on which supplies
				// take a share. Zones are parsed with int.Parse, so a non-numeric zone throws.
				licensedProductCount += productionRunSupplies.Count(s => s.ProductionRunSupplyStatus.Code == "active"
					&& s.InfeedTypeCode == InfeedTypeCode.Accumulator && s.Zones.Select(z => int.Parse(z)).Intersect(trackIdsFromEggGrader).Any());
				
				// Only active supplies on the matched tracks are considered, and among them only
				// the Accumulator infeed type creates egg allocations. Other infeed types draw
				// their share through the replenishments instead.
				foreach (var productionRunSupply in productionRunSupplies.Where(s => s.ProductionRunSupplyStatus.Code == "active"))
				{
					var zonesAsInt = productionRunSupply.Zones.Select(z => int.Parse(z));

					var intersect = zonesAsInt.Intersect(trackIdsFromEggGrader);

					if (intersect.Any())
					{
						if (productionRunSupply.InfeedTypeCode == InfeedTypeCode.Accumulator)
						{
							if (productionRunSupply.Pavillion == null)
								throw new Exception("Pavillion is required for Accumulator infeed type.");

							// Looks for the active raw-egg grade A product of the supply's egg
							// production system. Anything other than exactly one match aborts the
							// increment.
							var productList = await _productService.GetAllAsync(
								new ProductFilter
								{
									ActivityStatusId = ActivityStatus.ActiveId,
									ProductTypeIds = [ProductType.RawEggId],
									EggProductionSystemId = productionRunSupply.EggProductionSystemId,
									EggGradeId = EggGrade.AId
								},
								"EggProductionSystem", "ProductType", "StockTrackingType"
							);

							if (productList.Count != 1)
								throw new Exception("There should be exactly one product for the given EggProductionSystem and ProductType.");
							
							var hatcheryLotType = await _lotTypeService.FindByIdAsync(LotType.RawEggId);
							if (hatcheryLotType == null) throw new Exception("Hatchery Lot Type not found.");
							
							var product = productList.First();
							// Builds a hatchery lot from today's date, the document series, the
							// product, the supply's egg production system and the pavillion's
							// producer code.
							var lot = LotUtil.CreateHatcheryLot(
								hatcheryLotType,
								document.Series,
								product,
								DateTime.Today,
								productionRunSupply.EggProductionSystem,
								productionRunSupply.Pavillion.EggProducerCode
							);
							
							// Reuses an allocation by the lot's content (lay date, egg production
							// system, producer code) together with product, pavillion and current
							// batch, not by lot id. Repeated units from the same source therefore
							// build up one allocation.
							DocumentLineAllocation? originDocumentLineAllocation = originDocumentLine.DocumentLineAllocations
								.FirstOrDefault(dla => dla.Lot != null
								                       && dla.Lot.LayDate == lot.LayDate
								                       && dla.Lot.EggProductionSystemId == lot.EggProductionSystem.Id
								                       && dla.Lot.EggProducerCode == lot.EggProducerCode
								                       && dla.ProductId == product.Id
								                       && dla.OriginLocationId == productionRunSupply.Pavillion.Id
								                       && dla.ProductionBatch.Id == currentProductionBatch.Id);

							if (originDocumentLineAllocation == null)
							{
								originDocumentLineAllocation = new DocumentLineAllocation
								{
									DocumentId = document.Id,
									DocumentLineId = originDocumentLine.Id,
									Product = product,
									ProductId = product.Id,
									UOMId = UOM.BaseUnitId,
									UOM = unitUOM!,
									
									Quantity = decimal.Zero,
									
									Lot = lot,
									LotId = lot?.Id,
									OriginLocation = productionRunSupply.Pavillion,
									DestinationLocation = receiveLocation!,
									ProductionBatch = currentProductionBatch
								};
								originDocumentLine.DocumentLineAllocations.Add(originDocumentLineAllocation);
							}
							
							// Adds this source's even share of the unit's egg use. Example: 12
							// base units with two replenishments and one accumulator supply adds 4
							// to each of the three allocations.
							originDocumentLineAllocation.Quantity += ((originQuantity * packagingMultiplier) / licensedProductCount);
							
							// The origin line total is recomputed from every allocation rather
							// than adjusted, so it always equals their sum.
							originDocumentLine.Quantity = originDocumentLine.DocumentLineAllocations.Sum(dla => dla.Quantity);
						}
					}
				}

				// Each licensed replenishment must have at least one line, or the increment
				// aborts. Only the first line's stock level is used as the source.
				foreach (var r in licensedProductReplenishments)
				{
					if (!r.Lines.Any())
					{
						throw new Exception("Sem abastecimento");
					}

					var rLine = r.Lines.First();
					var stockLevel = rLine.StockLevel;

					// Matches by lot id, product, origin handling unit (a null handling unit
					// matches only a null id), stock location and current batch. A share then goes
					// to that stock position.
					var originDocumentLineAllocation = originDocumentLine.DocumentLineAllocations
						.FirstOrDefault(dla => dla.Lot != null
						                       && dla.Lot.Id == stockLevel.Lot.Id
						                       && dla.ProductId == stockLevel.Product.Id
						                       && dla.OriginHandlingUnitId == stockLevel.HandlingUnit?.Id
						                       && dla.OriginLocationId == stockLevel.Location.Id
						                       && dla.ProductionBatch.Id == currentProductionBatch.Id);

					if (originDocumentLineAllocation == null)
					{
						originDocumentLineAllocation = new DocumentLineAllocation
						{
							DocumentId = document.Id,
							DocumentLineId = originDocumentLine.Id,
							Product = stockLevel.Product,
							ProductId = stockLevel.Product.Id,
							UOMId = UOM.BaseUnitId,
							UOM = unitUOM!,

							Quantity = decimal.Zero,
							Lot = stockLevel.Lot,
							LotId = stockLevel.Lot?.Id,
							OriginHandlingUnit = stockLevel.HandlingUnit,
							OriginLocation = stockLevel.Location,
							DestinationLocation = receiveLocation!,
							ProductionBatch = currentProductionBatch
						};

						originDocumentLine.DocumentLineAllocations.Add(originDocumentLineAllocation);
					}
					originDocumentLineAllocation.Quantity += ((originQuantity * packagingMultiplier) / licensedProductCount);
					
					originDocumentLine.Quantity = originDocumentLine.DocumentLineAllocations.Sum(dla => dla.Quantity);
				}
				
				// Supply lines are collected once, before the BOM and packaging loops. Lines
				// created inside those loops are added to the document but not to this list.
				var allDocumentLines = document.DocumentLines
					.Where(dl => dl.DocumentLineType == DocumentLineType.Supply)
					.ToList();
				
				// Only BOM lines whose product is packing material are recorded. New supply lines
				// are ordered at ProductQuantity × packagingMultiplier × planned quantity, and
				// each unit adds ProductQuantity × packagingMultiplier. Example: 0.5 × 12 adds 6
				// per unit.
				if (productionRunProductModel.BOM?.Lines != null && productionRunProductModel.BOM.Lines.Count > 0)
				{
					foreach (var bomLine in productionRunProductModel.BOM.Lines)
					{
						var bomLineProduct = bomLine.Product;
						if (bomLineProduct.ProductType.Code != "packingmaterial") continue;
						
						DocumentLine? documentLine = allDocumentLines.FirstOrDefault(dl => dl.Product?.Id == bomLineProduct.Id);
						if (documentLine == null)
						{
							documentLine = new DocumentLine
							{
								Product = bomLineProduct,
								ProductId = bomLineProduct.Id,
								UOM = bomLineProduct.UOM,
								UOMId = bomLineProduct.UOMId,
								DocumentLineType = DocumentLineType.Supply,
								OrderedQuantity = bomLine.ProductQuantity * packagingMultiplier * document.QuantityPlanned,
								DocumentId = document.Id,
								Quantity = decimal.Zero,
							};
							document.DocumentLines.Add(documentLine);
						}
						
						documentLine.DocumentLineAllocations ??= [];
						var replenishmentModel = replenishmentProductModels.FirstOrDefault(r => r.Product.Id == bomLineProduct.Id);
						// Takes the handling unit and lot from the first replenishment line for
						// this product when there is one. Otherwise both stay null and the
						// allocation is keyed by null values.
						StockLevel? stockLevel = replenishmentModel?.Lines.FirstOrDefault()?.StockLevel;

						HandlingUnit? originHandlingUnit = null;
						Lot? lot = null;
						if (stockLevel != null)
						{
							originHandlingUnit = stockLevel.HandlingUnit;
							lot = stockLevel.Lot;
						}

						// An allocation is reused when handling unit, lot, product and current
						// batch all match, so a change of replenishment source starts a new
						// allocation.
						DocumentLineAllocation? documentLineAllocation = documentLine.DocumentLineAllocations
							.FirstOrDefault(dla =>
								dla.OriginHandlingUnitId == originHandlingUnit?.Id
								&& dla.LotId == lot?.Id
								&& dla.ProductId == bomLineProduct.Id
								&& dla.ProductionBatch.Id == currentProductionBatch.Id);
						
						if (documentLineAllocation == null)
						{

							documentLineAllocation = new DocumentLineAllocation
							{
								DocumentId = document.Id,
								DocumentLineId = documentLine.Id,
								Product = bomLineProduct,
								ProductId = bomLineProduct.Id,
								UOM = bomLineProduct.UOM,
								UOMId = bomLineProduct.UOMId,
								Quantity = decimal.Zero,
								OriginHandlingUnitId = originHandlingUnit?.Id,
								Lot = lot,
								LotId = lot?.Id,
								OriginLocation = document.OriginLocation,
								DestinationLocation = receiveLocation!,
								ProductionBatch = currentProductionBatch
							};
							documentLine.DocumentLineAllocations.Add(documentLineAllocation);
						}
						documentLineAllocation.Quantity += bomLine.ProductQuantity * packagingMultiplier;
						
						documentLine.Quantity = documentLine.DocumentLineAllocations.Sum(dla => dla.Quantity);
					}
				}
				
				
				// Packaging lines follow the same pattern as the BOM lines. Their per-unit
				// quantity is packagingLine.Quantity, without the packaging multiplier, and the
				// ordered quantity is that times the planned quantity.
				var productionPackaging = productionRunProductModel.ProductPackaging;
				if (productionPackaging?.ProductPackagingLines is { Count: > 0 })
				{
					foreach (var packagingLine in productionPackaging.ProductPackagingLines)
					{
						var packagingLineProduct = packagingLine.Product;
						if (packagingLineProduct.ProductType.Code != "packingmaterial") continue;

						DocumentLine? documentLine = allDocumentLines.FirstOrDefault(dl => dl.Product?.Id == packagingLineProduct.Id);
						if (documentLine == null)
						{
							documentLine = new DocumentLine
							{
								Product = packagingLineProduct,
								ProductId = packagingLineProduct.Id,
								UOM = packagingLineProduct.UOM,
								UOMId = packagingLineProduct.UOMId,
								DocumentLineType = DocumentLineType.Supply,
								OrderedQuantity = packagingLine.Quantity * document.QuantityPlanned,
								DocumentId = document.Id,
								Quantity = decimal.Zero,
							};
							document.DocumentLines.Add(documentLine);
						}
						
						documentLine.DocumentLineAllocations ??= [];
						var replenishmentModel = replenishmentProductModels.FirstOrDefault(r => r.Product.Id == packagingLineProduct.Id);
						StockLevel? stockLevel = replenishmentModel?.Lines.FirstOrDefault()?.StockLevel;

						HandlingUnit? originHandlingUnit = null;
						Lot? lot = null;
						if (stockLevel != null)
						{
							originHandlingUnit = stockLevel.HandlingUnit;
							lot = stockLevel.Lot;
						}

						DocumentLineAllocation? documentLineAllocation = documentLine.DocumentLineAllocations
							.FirstOrDefault(dla =>
								dla.OriginHandlingUnitId == originHandlingUnit?.Id
								&& dla.LotId == lot?.Id
								&& dla.ProductId == packagingLineProduct.Id
								&& dla.ProductionBatch.Id == currentProductionBatch.Id);
						if (documentLineAllocation == null)
						{

							documentLineAllocation = new DocumentLineAllocation
							{
								DocumentId = document.Id,
								DocumentLineId = documentLine.Id,
								Product = packagingLineProduct,
								ProductId = packagingLineProduct.Id,
								UOM = packagingLineProduct.UOM,
								UOMId = packagingLineProduct.UOMId,
								Quantity = decimal.Zero,
								OriginHandlingUnitId = originHandlingUnit?.Id,
								Lot = lot,
								LotId = lot?.Id,
								OriginLocation = document.OriginLocation,
								DestinationLocation = receiveLocation!,
								ProductionBatch = currentProductionBatch
							};
							documentLine.DocumentLineAllocations.Add(documentLineAllocation);
						}
						documentLineAllocation.Quantity += packagingLine.Quantity;
						
						documentLine.Quantity = documentLine.DocumentLineAllocations.Sum(dla => dla.Quantity);
					}
				}
				
				// The run product's count goes up by one, on top of the document and batch totals
				// increased above.
				productionRunProductModel.Quantity = productionRunProductModel.Quantity + decimal.One;
				
				// The document with all its lines and allocations is saved first, then the run
				// product. Both are inside the transaction, so either both are kept or neither is.
				await _documentService.SaveDocumentAsync(document);
				await _productionRunProductRepository.UpdateAsync(productionRunProductModel.GetEntity());

				await transaction.CommitAsync();
				// Returns the run as loaded at the start of the call.
				return productionRun;
			}
			catch (Exception)
			{
				// Undoes every write of this increment, then rethrows to the caller.
				await transaction.RollbackAsync();
				throw;
			}
		} 
		finally
		{
			// Always released, so a failed increment does not block later ones.
			_incrementGate.Release();
		}
	}
}
