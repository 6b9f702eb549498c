/*
 * Saves a pack spec together with its child graph (operation types, levels with their materials,
 * and products) inside one database transaction, then raises a created or updated event. The save
 * detaches lookup and child navigations and writes the parent first so it has an Id. It then syncs
 * each child collection in turn: database rows whose Id is absent from the incoming list are
 * deleted, items without an Id are added and items with an Id are updated. Each level syncs its
 * own materials right after that level is written, and all steps run one after another on the
 * single context held by the base.
 */
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Shared.Data.DbContexts;
using Shared.Interfaces;
using Shared.Events;
using Shared.Events.Interfaces;

namespace Shared.DB.Services;

public class DBPackSpecService : DBBaseEntityService<PackSpec>, IPackSpecService
{
    /// <summary>
    /// Child repositories used by the sync methods; the pack spec repository stored below is also
    /// passed to the base as its main repository.
    /// </summary>
    private readonly IPackSpecLevelRepository _packSpecLevelRepository;
    private readonly IPackSpecMaterialRepository _packSpecMaterialRepository;
    private readonly IPackSpecOperationTypeRepository _packSpecOperationTypeRepository;
    private readonly IPackSpecProductRepository _packSpecProductRepository;
    private readonly IPackSpecRepository _packSpecRepository;

    public DBPackSpecService(AppDbContext dbContext, IPackSpecLevelRepository packSpecLevelRepository, IPackSpecMaterialRepository packSpecMaterialRepository, IPackSpecOperationTypeRepository packSpecOperationTypeRepository, IPackSpecProductRepository packSpecProductRepository, IPackSpecRepository packSpecRepository, IEntityEventStore entityEventStore)
        : base(dbContext, packSpecRepository, entityEventStore)
    {
        _packSpecLevelRepository = packSpecLevelRepository;
        _packSpecMaterialRepository = packSpecMaterialRepository;
        _packSpecOperationTypeRepository = packSpecOperationTypeRepository;
        _packSpecProductRepository = packSpecProductRepository;
        _packSpecRepository = packSpecRepository;
    }
    /// <summary>
    /// Returns null when no pack spec matches the code, as the nullable return type allows.
    /// </summary>
    public async Task<PackSpec?> FindByCodeAsync(string code, string[]? includes = null)
    {
        return await _packSpecRepository.FindByCodeAsync(code, includes);
    }

    /// <summary>
    /// Overrides the base add so the whole child graph is written and committed before the created
    /// event is raised with the saved entity.
    /// </summary>
    public override async Task<PackSpec> AddAsync(PackSpec packSpec)
    {
        var saved = await _saveAsync(packSpec);
        await _entityEventStore.Raise(new EntityCreatedEvent<PackSpec>(saved));
        return saved;
    }

    /// <summary>
    /// Raises an updated event instead of a created one, but the save still chooses add or update
    /// by whether the Id is set, not by which public method was called.
    /// </summary>
    public override async Task<PackSpec> UpdateAsync(PackSpec packSpec)
    {
        var saved = await _saveAsync(packSpec);
        await _entityEventStore.Raise(new EntityUpdatedEvent<PackSpec>(saved));
        return saved;
    }

    /// <summary>
    /// Shared body of AddAsync and UpdateAsync; the callers raise their event only after this
    /// returns, so an exception and rollback here means no event is raised.
    /// </summary>
    private async Task<PackSpec> _saveAsync(PackSpec packSpec)
    {
        if (packSpec == null) throw new ArgumentNullException(nameof(packSpec));

        // Use a single transaction for the whole pack spec save to prevent partial graphs on failure
        await using var transaction = await _dbContext.Database.BeginTransactionAsync();
        // Any exception rolls the transaction back and is rethrown unchanged, so callers see the
        // original error.
        try
        {
            // Only the lookup's Id is kept as the foreign key; clearing the navigation stops the
            // context from treating the lookup as a new row to insert.
            if (packSpec.HandlingUnitType != null)
            {
                packSpec.HandlingUnitTypeId = packSpec.HandlingUnitType.Id;
                packSpec.HandlingUnitType = null; // avoid trying to add lookup again
            }

            // Children are moved into locals before the navigations are cleared, so the parent
            // write covers only its own row. A null collection becomes an empty list, and the sync
            // below then deletes every stored child of that kind for this pack spec.
            var packSpecOperationTypes = packSpec.PackSpecOperationTypes ?? new();
            packSpec.PackSpecOperationTypes = null; // avoid trying to add child again

            var packSpecLevels = packSpec.PackSpecLevels ?? new();
            packSpec.PackSpecLevels = null; // avoid trying to add child again

            var packSpecProducts = packSpec.PackSpecProducts ?? new();
            packSpec.PackSpecProducts = null; // avoid trying to add child again

            // IMPORTANT: Save the parent FIRST so it gets an Id before children reference it.
            if (!packSpec.Id.HasValue)
            {
                // The returned entity replaces the local reference, and the syncs read
                // packSpec.Id!.Value, so an Id must be set on it after this call.
                packSpec = await _packSpecRepository.AddAsync(packSpec);
            }
            else
            {
                packSpec = await _packSpecRepository.UpdateAsync(packSpec);
            }

            // NOTE: Run syncs sequentially — DbContext is NOT thread-safe and parallel
            // Task.WhenAll calls on the same context cause race conditions on SaveChangesAsync.
            await SyncPackSpecOperationTypes(packSpec, packSpecOperationTypes);
            // Levels sync after operation types and before products; each level save also syncs
            // that level's materials, so materials are written only after their owning level.
            await SyncPackSpecLevels(packSpec, packSpecLevels);
            await SyncPackSpecProducts(packSpec, packSpecProducts);


            // Commit happens only after all three syncs finish, so the repository writes made
            // along the way become permanent together.
            await transaction.CommitAsync();
            return packSpec;
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Makes the stored operation types for this pack spec match the incoming list. Example: the
    /// database holds A and B, and the incoming list holds B (with its Id) plus one item without an
    /// Id, so A is deleted, the new item is added and B is updated.
    /// </summary>
    private async Task SyncPackSpecOperationTypes(PackSpec packSpec, List<PackSpecOperationType> packSpecOperationTypes)
    {
        // The parent Id is asserted non-null; the parent add or update above must have produced
        // it.
        var existingRecords = await _packSpecOperationTypeRepository.GetByPackSpecIdAsync(packSpec.Id!.Value);

        // Determine which to add and which to update based on Id
        var recordsToAdd = packSpecOperationTypes.Where(ps => !ps.Id.HasValue).ToList();
        var recordsToUpdate = packSpecOperationTypes.Where(ps => ps.Id.HasValue).ToList();
        // Ids of the items to keep; any stored row whose Id is not in this list is deleted next.
        var recordIdsToKeep = recordsToUpdate.Select(ps => ps.Id).ToList();

        // Remove records that are in DB but not in the incoming list
        var recordsToDelete = existingRecords.ExceptBy(recordIdsToKeep, cps => cps.Id).ToList();
        foreach (var record in recordsToDelete)
        {
            await _packSpecOperationTypeRepository.DeleteAsync(record);
        }

        // Then save new records
        foreach (var packSpecOperationType in recordsToAdd)
        {
            // The foreign key is set from the saved parent, so a new child links to it whatever
            // PackSpecId it arrived with.
            packSpecOperationType.PackSpecId = packSpec.Id;
            await SavePackSpecOperationTypeAsync(packSpecOperationType);
        }

        // Finally update existing records
        foreach (var packSpecOperationType in recordsToUpdate)
        {
            // Existing items are re-pointed too, so the stored foreign key always follows the
            // parent being saved.
            packSpecOperationType.PackSpecId = packSpec.Id;
            await SavePackSpecOperationTypeAsync(packSpecOperationType);
        }
    }

    /// <summary>
    /// Clears the back reference to the pack spec so only the foreign key is written, then adds or
    /// updates depending on whether the Id is set.
    /// </summary>
    public async Task SavePackSpecOperationTypeAsync(PackSpecOperationType packSpecOperationType)
    {
        packSpecOperationType.PackSpec = null;
        if (!packSpecOperationType.Id.HasValue)
        {
            await _packSpecOperationTypeRepository.AddAsync(packSpecOperationType);
        }
        else
        {
            await _packSpecOperationTypeRepository.UpdateAsync(packSpecOperationType);
        }

    }



    /// <summary>
    /// Applies the same delete, add and update pass to levels, keyed by PackSpecId.
    /// </summary>
    private async Task SyncPackSpecLevels(PackSpec packSpec, List<PackSpecLevel> packSpecLevels)
    {
        var existingRecords = await _packSpecLevelRepository.GetByPackSpecIdAsync(packSpec.Id!.Value);

        // Determine which to add and which to update based on Id
        var recordsToAdd = packSpecLevels.Where(ps => !ps.Id.HasValue).ToList();
        var recordsToUpdate = packSpecLevels.Where(ps => ps.Id.HasValue).ToList();
        var recordIdsToKeep = recordsToUpdate.Select(ps => ps.Id).ToList();

        // Remove records that are in DB but not in the incoming list
        var recordsToDelete = existingRecords.ExceptBy(recordIdsToKeep, cps => cps.Id).ToList();
        foreach (var record in recordsToDelete)
        {
            await _packSpecLevelRepository.DeleteAsync(record);
        }

        // Then save new records
        foreach (var packSpecLevel in recordsToAdd)
        {
            packSpecLevel.PackSpecId = packSpec.Id;
            await SavePackSpecLevelAsync(packSpecLevel);
        }

        // Finally update existing records
        foreach (var packSpecLevel in recordsToUpdate)
        {
            packSpecLevel.PackSpecId = packSpec.Id;
            await SavePackSpecLevelAsync(packSpecLevel);
        }
    }

    /// <summary>
    /// Writes one level and then its materials. The materials are taken off the level before the
    /// write so they are not inserted through the navigation, and they are synced afterwards; a
    /// null list deletes every material stored for this level.
    /// </summary>
    public async Task SavePackSpecLevelAsync(PackSpecLevel packSpecLevel)
    {
        packSpecLevel.PackSpec = null;
        var packSpecMaterials = packSpecLevel.PackSpecMaterials ?? new();
        packSpecLevel.PackSpecMaterials = null; // avoid trying to add child again

        if (!packSpecLevel.Id.HasValue)
        {
            await _packSpecLevelRepository.AddAsync(packSpecLevel);
        }
        else
        {
            await _packSpecLevelRepository.UpdateAsync(packSpecLevel);
        }

        // Runs after the level write because SyncPackSpecMaterials reads packSpecLevel.Id!.Value;
        // the AddAsync result is ignored, so a new level needs its Id set on this same instance.
        await SyncPackSpecMaterials(packSpecLevel, packSpecMaterials);
    }

    /// <summary>
    /// Makes the materials stored under one level match the incoming list, filtering by
    /// PackSpecLevelId rather than by pack spec.
    /// </summary>
    private async Task SyncPackSpecMaterials(PackSpecLevel packSpecLevel, List<PackSpecMaterial> packSpecMaterials)
    {
        var existingRecords = await _packSpecMaterialRepository.GetByPackSpecLevelIdAsync(packSpecLevel.Id!.Value);

        // Determine which to add and which to update based on Id
        var recordsToAdd = packSpecMaterials.Where(ps => !ps.Id.HasValue).ToList();
        var recordsToUpdate = packSpecMaterials.Where(ps => ps.Id.HasValue).ToList();
        var recordIdsToKeep = recordsToUpdate.Select(ps => ps.Id).ToList();

        // Remove records that are in DB but not in the incoming list
        var recordsToDelete = existingRecords.ExceptBy(recordIdsToKeep, cps => cps.Id).ToList();
        foreach (var record in recordsToDelete)
        {
            await _packSpecMaterialRepository.DeleteAsync(record);
        }

        // Then save new records
        foreach (var packSpecMaterial in recordsToAdd)
        {
            packSpecMaterial.PackSpecLevelId = packSpecLevel.Id;
            await SavePackSpecMaterialAsync(packSpecMaterial);
        }

        // Finally update existing records
        foreach (var packSpecMaterial in recordsToUpdate)
        {
            packSpecMaterial.PackSpecLevelId = packSpecLevel.Id;
            await SavePackSpecMaterialAsync(packSpecMaterial);
        }
    }

    /// <summary>
    /// Replaces each loaded Product, UOM, SeparatorProduct and SeparatorUOM navigation with its Id
    /// so only foreign keys are written. A navigation that is already null leaves whatever Id the
    /// item carried.
    /// </summary>
    public async Task SavePackSpecMaterialAsync(PackSpecMaterial packSpecMaterial)
    {
        packSpecMaterial.PackSpecLevel = null;
        if (packSpecMaterial.Product != null)
        {
            packSpecMaterial.ProductId = packSpecMaterial.Product.Id;
            packSpecMaterial.Product = null;
        }
        if (packSpecMaterial.UOM != null)
        {
            packSpecMaterial.UOMId = packSpecMaterial.UOM.Id;
            packSpecMaterial.UOM = null;
        }
        if (packSpecMaterial.SeparatorProduct != null)
        {
            packSpecMaterial.SeparatorProductId = packSpecMaterial.SeparatorProduct.Id;
            packSpecMaterial.SeparatorProduct = null;
        }
        if (packSpecMaterial.SeparatorUOM != null)
        {
            packSpecMaterial.SeparatorUOMId = packSpecMaterial.SeparatorUOM.Id;
            packSpecMaterial.SeparatorUOM = null;
        }
        if (!packSpecMaterial.Id.HasValue)
        {
            await _packSpecMaterialRepository.AddAsync(packSpecMaterial);
        }
        else
        {
            await _packSpecMaterialRepository.UpdateAsync(packSpecMaterial);
        }

    }


    /// <summary>
    /// Applies the same sync pattern to the products linked to this pack spec; it runs last, after
    /// levels and their materials.
    /// </summary>
    private async Task SyncPackSpecProducts(PackSpec packSpec, List<PackSpecProduct> packSpecProducts)
    {
        var existingRecords = await _packSpecProductRepository.GetByPackSpecIdAsync(packSpec.Id!.Value);

        // Determine which to add and which to update based on Id
        var recordsToAdd = packSpecProducts.Where(ps => !ps.Id.HasValue).ToList();
        var recordsToUpdate = packSpecProducts.Where(ps => ps.Id.HasValue).ToList();
        var recordIdsToKeep = recordsToUpdate.Select(ps => ps.Id).ToList();

        // Remove records that are in DB but not in the incoming list
        var recordsToDelete = existingRecords.ExceptBy(recordIdsToKeep, cps => cps.Id).ToList();
        foreach (var record in recordsToDelete)
        {
            await _packSpecProductRepository.DeleteAsync(record);
        }

        // Then save new records
        foreach (var packSpecProduct in recordsToAdd)
        {
            packSpecProduct.PackSpecId = packSpec.Id;
            await SavePackSpecProductAsync(packSpecProduct);
        }

        // Finally update existing records
        foreach (var packSpecProduct in recordsToUpdate)
        {
            packSpecProduct.PackSpecId = packSpec.Id;
            await SavePackSpecProductAsync(packSpecProduct);
        }
    }

    /// <summary>
    /// Swaps the Product, QuantityUOM and TotalQuantityUOM navigations for their Ids and clears the
    /// pack spec back reference, then adds or updates depending on whether the Id is set.
    /// </summary>
    public async Task SavePackSpecProductAsync(PackSpecProduct packSpecProduct)
    {
        packSpecProduct.PackSpec = null;

        if (packSpecProduct.Product != null)
        {
            packSpecProduct.ProductId = packSpecProduct.Product.Id;
            packSpecProduct.Product = null;
        }

        if (packSpecProduct.QuantityUOM != null)
        {
            packSpecProduct.QuantityUOMId = packSpecProduct.QuantityUOM.Id;
            packSpecProduct.QuantityUOM = null;
        }

        if (packSpecProduct.TotalQuantityUOM != null)
        {
            packSpecProduct.TotalQuantityUOMId = packSpecProduct.TotalQuantityUOM.Id;
            packSpecProduct.TotalQuantityUOM = null;
        }

        if (!packSpecProduct.Id.HasValue)
        {
            await _packSpecProductRepository.AddAsync(packSpecProduct);
        }
        else
        {
            await _packSpecProductRepository.UpdateAsync(packSpecProduct);
        }
    }
}
