/*
 * Entity Framework Core context holding every entity set, a soft-delete filter on all entity
 * types, and optimistic concurrency for the two sequence counters. OnModelCreating installs the
 * filter, explicit relationships and the counter indexes. Both SaveChanges overrides raise
 * ConcurrencyVersion before saving, so the concurrency tokens configured in the model have a fresh
 * value to compare against.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.Entities;
using System.Linq.Expressions;

namespace Shared.Data.DbContexts;

/// <summary>
/// Options, including the SQLite connection from AddSharedDB, go straight to the base DbContext.
/// </summary>
public class AppDbContext(DbContextOptions<AppDbContext> options) : DbContext(options)
{
    /// <summary>
    /// Getter-only DbSet properties are still discovered by EF Core, so each type listed here joins
    /// the model and so receives the IsDeleted filter below.
    /// </summary>
    public DbSet<ActivityStatus> ActivityStatuses => Set<ActivityStatus>();
    public DbSet<Address> Addresses => Set<Address>();
    public DbSet<BOM> BOMs => Set<BOM>();
    public DbSet<BOMLine> BOMLines => Set<BOMLine>();
    public DbSet<Carrier> Carriers => Set<Carrier>();
    public DbSet<Company> Companies => Set<Company>();
    public DbSet<Country> Countries => Set<Country>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<CustomerAddress> CustomerAddresses => Set<CustomerAddress>();
    public DbSet<Document> Documents => Set<Document>();
    public DbSet<DocumentLine> DocumentLines => Set<DocumentLine>();
    public DbSet<DocumentLineAllocation> DocumentLineAllocations => Set<DocumentLineAllocation>();
    public DbSet<DocumentProductionBatch> DocumentProductionBatches => Set<DocumentProductionBatch>();
    public DbSet<DocumentStatus> DocumentStatuses => Set<DocumentStatus>();
    public DbSet<DocumentStatusChange> DocumentStatusChanges => Set<DocumentStatusChange>();
    public DbSet<DocumentType> DocumentTypes => Set<DocumentType>();
    public DbSet<DocumentTypeDocumentStatusMapping> DocumentTypeDocumentStatusMappings => Set<DocumentTypeDocumentStatusMapping>();
    public DbSet<Driver> Drivers => Set<Driver>();
    public DbSet<EggDefect> EggDefects => Set<EggDefect>();
    public DbSet<EggGrade> EggGrades => Set<EggGrade>();
    public DbSet<EggGrader> EggGraders => Set<EggGrader>();
    public DbSet<EggGraderEquipment> EggGraderEquipments => Set<EggGraderEquipment>();
    public DbSet<EggGraderEquipmentConsumable> EggGraderEquipmentConsumables => Set<EggGraderEquipmentConsumable>();
    public DbSet<EggGraderLayingHouse> EggGraderLayingHouses => Set<EggGraderLayingHouse>();
    public DbSet<EggGraderProduct> EggGraderProducts => Set<EggGraderProduct>();
    public DbSet<EggGraderProductMapping> EggGraderProductMappings => Set<EggGraderProductMapping>();
    public DbSet<EggGraderProductionSystemMapping> EggGraderProductionSystemMappings => Set<EggGraderProductionSystemMapping>();
    public DbSet<EggGraderType> EggGraderTypes => Set<EggGraderType>();
    public DbSet<EggProductionSystem> EggProductionSystems => Set<EggProductionSystem>();
    public DbSet<EggSize> EggSizes => Set<EggSize>();
    public DbSet<Employee> Employees => Set<Employee>();
    public DbSet<HandlingUnit> HandlingUnits => Set<HandlingUnit>();
    public DbSet<HandlingUnitType> HandlingUnitTypes => Set<HandlingUnitType>();
    public DbSet<Location> Locations => Set<Location>();
    public DbSet<LocationType> LocationTypes => Set<LocationType>();
    public DbSet<Lot> Lots => Set<Lot>();
    public DbSet<LotSequenceCounter> LotSequenceCounters => Set<LotSequenceCounter>();
    public DbSet<LotType> LotTypes => Set<LotType>();
    public DbSet<PackSpec> PackSpecs => Set<PackSpec>();
    public DbSet<PackSpecLevel> PackSpecLevels => Set<PackSpecLevel>();
    public DbSet<PackSpecMaterial> PackSpecMaterials => Set<PackSpecMaterial>();
    public DbSet<PackSpecOperationType> PackSpecOperationTypes => Set<PackSpecOperationType>();
    public DbSet<PackSpecProduct> PackSpecProducts => Set<PackSpecProduct>();
    public DbSet<PackagingMaterialAllocation> PackagingMaterialAllocations => Set<PackagingMaterialAllocation>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<ProductEggSizeMapping> ProductEggSizeMappings => Set<ProductEggSizeMapping>();
    public DbSet<ProductHandlingUnitTypeMapping> ProductHandlingUnitTypeMappings => Set<ProductHandlingUnitTypeMapping>();
    public DbSet<ProductPackaging> ProductPackagings => Set<ProductPackaging>();
    public DbSet<ProductPackagingLine> ProductPackagingLines => Set<ProductPackagingLine>();
    public DbSet<ProductSupplier> ProductSuppliers => Set<ProductSupplier>();
    public DbSet<ProductType> ProductTypes => Set<ProductType>();
    public DbSet<ProductUom> ProductUoms => Set<ProductUom>();
    public DbSet<ProductionBatch> ProductionBatches => Set<ProductionBatch>();
    public DbSet<ProductionRun> ProductionRuns => Set<ProductionRun>();
    public DbSet<ProductionRunProduct> ProductionRunProducts => Set<ProductionRunProduct>();
    public DbSet<ProductionRunStatus> ProductionRunStatuses => Set<ProductionRunStatus>();
    public DbSet<ProductionRunSupply> ProductionRunSupplies => Set<ProductionRunSupply>();
    public DbSet<ProductionRunSupplyStatus> ProductionRunSupplyStatuses => Set<ProductionRunSupplyStatus>();
    public DbSet<ProductionState> ProductionStates => Set<ProductionState>();
    public DbSet<ReportFile> ReportFiles => Set<ReportFile>();
    public DbSet<SequenceCounter> SequenceCounters => Set<SequenceCounter>();
    public DbSet<Series> Series => Set<Series>();
    public DbSet<StockTrackingType> StockTrackingTypes => Set<StockTrackingType>();
    public DbSet<Supplier> Suppliers => Set<Supplier>();
    public DbSet<SupplierLayingHouse> SupplierLayingHouses => Set<SupplierLayingHouse>();
    public DbSet<SupplierProductType> SupplierProductTypes => Set<SupplierProductType>();
    public DbSet<Terminal> Terminals => Set<Terminal>();
    public DbSet<TerminalPrinter> TerminalPrinters => Set<TerminalPrinter>();
    public DbSet<TerminalScreen> TerminalScreens => Set<TerminalScreen>();
    public DbSet<TerminalState> TerminalStates => Set<TerminalState>();
    public DbSet<TerminalTemplate> TerminalTemplates => Set<TerminalTemplate>();
    public DbSet<TerminalTemplateScreen> TerminalTemplateScreens => Set<TerminalTemplateScreen>();
    public DbSet<TerminalType> TerminalTypes => Set<TerminalType>();
    public DbSet<TradeLot> TradeLots => Set<TradeLot>();
    public DbSet<UOM> UOMs => Set<UOM>();
    public DbSet<UOMCategory> UOMCategories => Set<UOMCategory>();
    public DbSet<User> Users => Set<User>();
    public DbSet<Vehicle> Vehicles => Set<Vehicle>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Soft-deleted rows are left out of every query, included children too, unless it ignores the filters.
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            // HasQueryFilter needs a lambda typed to each CLR type, so one is built by hand; for
            // Product it is e => !e.IsDeleted.
            var e = Expression.Parameter(entityType.ClrType, "e");
            // Expression.Property throws when a type has no IsDeleted, so every entity type in the
            // model must carry it, as BaseDbEntity subclasses do; a later HasQueryFilter call for
            // the same type replaces this one.
            modelBuilder.Entity(entityType.ClrType).HasQueryFilter(
                Expression.Lambda(Expression.Not(Expression.Property(e, nameof(BaseDbEntity.IsDeleted))), e));
        }

        // Two links from Document to Location: each navigation is bound to its own key column, and
        // WithMany() leaves Location without a collection back to documents.
        modelBuilder.Entity<Document>().HasOne(d => d.OriginLocation).WithMany().HasForeignKey(d => d.OriginLocationId);
        modelBuilder.Entity<Document>().HasOne(d => d.DestinationLocation).WithMany().HasForeignKey(d => d.DestinationLocationId);
        // Same pattern for PackSpecMaterial, whose Product and SeparatorProduct both point at
        // Product through separate keys.
        modelBuilder.Entity<PackSpecMaterial>().HasOne(m => m.Product).WithMany().HasForeignKey(m => m.ProductId);
        modelBuilder.Entity<PackSpecMaterial>().HasOne(m => m.SeparatorProduct).WithMany().HasForeignKey(m => m.SeparatorProductId);

        // One counter per ScopeKeyHash; inserting a second row with the same hash makes the save
        // fail on the unique index.
        modelBuilder.Entity<SequenceCounter>().HasIndex(c => c.ScopeKeyHash).IsUnique();
        // EF Core adds the original ConcurrencyVersion to the UPDATE or DELETE condition; if
        // another context already wrote a newer version, zero rows match and
        // DbUpdateConcurrencyException is raised.
        modelBuilder.Entity<SequenceCounter>().Property(c => c.ConcurrencyVersion).IsConcurrencyToken();
        // Likewise one lot counter per ProductionDate, with the same version check.
        modelBuilder.Entity<LotSequenceCounter>().HasIndex(c => c.ProductionDate).IsUnique();
        modelBuilder.Entity<LotSequenceCounter>().Property(c => c.ConcurrencyVersion).IsConcurrencyToken();
    }

    /// <summary>
    /// Versions must be raised before the base call so the new value goes into the same UPDATE;
    /// SaveChangesAsync(bool, token) and SaveChanges(bool) do not pass through here.
    /// </summary>
    public override Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        RaiseConcurrencyVersions();
        return base.SaveChangesAsync(cancellationToken);
    }

    public override int SaveChanges()
    {
        RaiseConcurrencyVersions();
        return base.SaveChanges();
    }

    /// <summary>Each update of a row with a concurrency version raises it, so a stale copy fails to save.</summary>
    private void RaiseConcurrencyVersions()
    {
        // Entries() runs change detection first, so rows edited through plain property setters
        // show up as Modified; Added rows keep whatever version they were given, and Deleted rows
        // are not raised.
        foreach (var entry in ChangeTracker.Entries().Where(e => e.State == EntityState.Modified))
        {
            // Looked up by name, so any entity with a ConcurrencyVersion property is raised,
            // though only the two counters configured above have it checked on save.
            var version = entry.Metadata.FindProperty("ConcurrencyVersion");
            if (version != null)
            {
                // Counting from OriginalValue keeps retries stable: with version 3 loaded, the
                // first save writes 4 with WHERE version = 3, and if that save fails and is
                // retried it writes 4 again rather than 5. The cast requires the property to be an
                // int.
                entry.Property(version.Name).CurrentValue = (int)entry.Property(version.Name).OriginalValue! + 1;
            }
        }
    }
}
