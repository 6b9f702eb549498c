/*
 * Keeps a local database in step with a remote API hub. Most reference tables are only pulled down
 * from the server, while this terminal's handling units, lots and documents are pushed up before
 * the server's copies are pulled back. SyncAll runs the per-table methods in awaited Task.WhenAll
 * batches, so each later batch starts only after every earlier table has been written. Midway
 * through, SyncAll sets the fields _terminalId, _terminal and _seriesId, which the handling unit,
 * lot and document methods read; calling those methods on their own before SyncAll has set these
 * fields uses empty values. IsInitialSyncDone makes every later reconnect run the full sync again.
 * TrySyncDocument pushes one document, together with the handling units and lots it refers to,
 * when the client is online.
 */
using BarnEntry.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Reporting.Interfaces;
using Shared.Client.Interfaces;
using Shared.Client.Managers;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DB.Interfaces;
using Shared.Interfaces;

namespace BarnEntry.Managers;

public class DBSyncManager
{
    /// <summary>
    /// The client supplies the hub used for every remote call, the Connected event that triggers
    /// resyncs, and the IsConnected check used by TrySyncDocument.
    /// </summary>
    private readonly IApiClient _apiClient;
    private readonly SessionManager _sessionManager;
    private readonly IAddressRepository _addressRepository;
    private readonly ICarrierRepository _carrierRepository;
    private readonly ICompanyRepository _companyRepository;
    private readonly ICustomerRepository _customerRepository;
    /// <summary>
    /// Two implementations of the same interface, told apart by the "Api" and "DB" service keys:
    /// the first reads and writes server documents, the second local ones. Document syncs read from
    /// one and write to the other.
    /// </summary>
    private readonly IDocumentService _apiDocumentService;
    private readonly IDocumentService _dbDocumentService;
    
    private readonly IDocumentTypeRepository _documentTypeRepository;
    private readonly IDriverRepository _driverRepository;
    private readonly IEggGradeRepository _eggGradeRepository;
    private readonly IEggProductionSystemRepository _eggProductionSystemRepository;
    private readonly IEggSizeRepository _eggSizeRepository;
    private readonly IEmployeeRepository _employeeRepository;
    private readonly ILocationRepository _locationRepository;
    private readonly ILocationTypeRepository _locationTypeRepository;
    private readonly ILogger<DBSyncManager> _logger;
    private readonly ILotRepository _lotRepository;
    private readonly ILotTypeRepository _lotTypeRepository;
    private readonly IHandlingUnitRepository _handlingUnitRepository;
    private readonly IHandlingUnitTypeRepository _handlingUnitTypeRepository;
    private readonly IPackSpecRepository _packSpecRepository;
    private readonly IPackSpecLevelRepository _packSpecLevelRepository;
    private readonly IPackSpecMaterialRepository _packSpecMaterialRepository;
    private readonly IPackSpecProductRepository _packSpecProductRepository;
    private readonly IProductRepository _productRepository;
    private readonly IProductPackagingService _apiProductPackagingService;
    private readonly IProductPackagingRepository _productPackagingRepository;
    private readonly IProductHandlingUnitTypeMappingRepository _productHandlingUnitTypeMappingRepository;
    private readonly ISeriesRepository _seriesRepository;
    private readonly SettingsManager _settingsManager;
    private readonly ISupplierRepository _supplierRepository;
    private readonly ITerminalRepository _terminalRepository;
    private readonly ITerminalTemplateRepository _terminalTemplateRepository;
    private readonly ITerminalTemplateScreenRepository _terminalTemplateScreenRepository;
    /// <summary>
    /// Trade lots are read through the "Api" service and written locally through
    /// _tradeLotRepository.
    /// </summary>
    private readonly ITradeLotService _apiTradeLotService;
    private readonly ITradeLotService _dbTradeLotService;
    private readonly ITradeLotRepository _tradeLotRepository;
    private readonly IUOMCategoryRepository _uomCategoryRepository;
    private readonly IUOMRepository _uomRepository;
    private readonly IUserRepository _userRepository;
    private readonly IVehicleRepository _vehicleRepository;
    private readonly IReportFileService _reportFileService;
    
    /// <summary>
    /// Set to true only on the last line of SyncAll. If any step throws before that line, the flag
    /// stays false and later reconnects do not start a sync.
    /// </summary>
    private bool IsInitialSyncDone;
    /// <summary>
    /// Parsed from the saved settings inside SyncAll just before SyncTerminals, which uses it to
    /// pick this terminal out of the server's list.
    /// </summary>
    private Guid _terminalId;
    /// <summary>
    /// Read by SyncRemoteDocuments for the terminal's location, so SyncDocuments must run after
    /// SyncAll has loaded it.
    /// </summary>
    private Terminal _terminal = null!; // Will be set during sync
    /// <summary>
    /// The terminal's series. It limits which local handling units, lots and documents are
    /// uploaded.
    /// </summary>
    private Guid _seriesId; // Will be set during sync
    /// <summary>
    /// Reads _apiClient.Hub again on every access, not once at construction.
    /// </summary>
    private IApiHub _apiHub => _apiClient.Hub;
    
    /// <summary>
    /// The keyed attributes pick the remote ("Api") or local ("DB") registration when two services
    /// share an interface. The rest are single registrations stored in fields.
    /// </summary>
    public DBSyncManager(
        IApiClient apiClient,
        SessionManager sessionManager,
        IAddressRepository addressRepository,
        ICarrierRepository carrierRepository,
        ICompanyRepository companyRepository,
        ICustomerRepository customerRepository,
        [FromKeyedServices("Api")] IDocumentService apiDocumentService,
        [FromKeyedServices("DB")] IDocumentService dbDocumentService,
        IDocumentLineRepository documentLineRepository,
        IDocumentTypeRepository documentTypeRepository,
        IEggGradeRepository eggGradeRepository,
        IEggProductionSystemRepository eggProductionSystemRepository,
        IEggSizeRepository eggSizeRepository,
        IEmployeeRepository employeeRepository,
        ILocationRepository locationRepository,
        ILocationTypeRepository locationTypeRepository,
        ILogger<DBSyncManager> logger,
        ILotRepository lotRepository,
        ILotTypeRepository lotTypeRepository,
        IHandlingUnitRepository handlingUnitRepository,
        IHandlingUnitTypeRepository handlingUnitTypeRepository,
        IProductHandlingUnitTypeMappingRepository productHandlingUnitTypeMappingRepository,
        IDriverRepository driverRepository,
        IPackSpecRepository packSpecRepository,
        IPackSpecLevelRepository packSpecLevelRepository,
        IPackSpecMaterialRepository packSpecMaterialRepository,
        IPackSpecProductRepository packSpecProductRepository,
        IProductRepository productRepository,
        [FromKeyedServices("Api")] IProductPackagingService apiProductPackagingService,
        IProductPackagingRepository productPackagingRepository,
        ISeriesRepository seriesRepository,
        SettingsManager settingsManager,
        ISupplierRepository supplierRepository,
        ITerminalRepository terminalRepository,
        ITerminalTemplateRepository terminalTemplateRepository,
        ITerminalTemplateScreenRepository terminalTemplateScreenRepository,
        [FromKeyedServices("Api")] ITradeLotService apiTradeLotService,
        [FromKeyedServices("DB")] ITradeLotService dbTradeLotService,
        ITradeLotRepository tradeLotRepository,
        IUOMCategoryRepository uomCategoryRepository,
        IUOMRepository uomRepository,
        IUserRepository userRepository,
        IVehicleRepository vehicleRepository,
        IReportFileService reportFileService
    )
    {
        _apiClient = apiClient;
        _sessionManager = sessionManager;
        _addressRepository = addressRepository;
        _carrierRepository = carrierRepository;
        _companyRepository = companyRepository;
        _customerRepository = customerRepository;
        _apiDocumentService = apiDocumentService;
        _dbDocumentService = dbDocumentService;
        _documentTypeRepository = documentTypeRepository;
        _driverRepository = driverRepository;
        _eggGradeRepository = eggGradeRepository;
        _eggProductionSystemRepository = eggProductionSystemRepository;
        _eggSizeRepository = eggSizeRepository;
        _employeeRepository = employeeRepository;
        _handlingUnitRepository = handlingUnitRepository;
        _locationRepository = locationRepository;
        _locationTypeRepository = locationTypeRepository;
        _logger = logger;
        _lotRepository = lotRepository;
        _lotTypeRepository = lotTypeRepository;
        _productHandlingUnitTypeMappingRepository = productHandlingUnitTypeMappingRepository;
        _handlingUnitTypeRepository = handlingUnitTypeRepository;
        _packSpecRepository = packSpecRepository;
        _packSpecLevelRepository = packSpecLevelRepository;
        _packSpecMaterialRepository = packSpecMaterialRepository;
        _packSpecProductRepository = packSpecProductRepository;
        _productRepository = productRepository;
        _apiProductPackagingService = apiProductPackagingService;
        _productPackagingRepository = productPackagingRepository;
        _seriesRepository = seriesRepository;
        _settingsManager = settingsManager;
        _supplierRepository = supplierRepository;
        _terminalRepository = terminalRepository;
        _terminalTemplateRepository = terminalTemplateRepository;
        _terminalTemplateScreenRepository = terminalTemplateScreenRepository;
        _apiTradeLotService = apiTradeLotService;
        _dbTradeLotService = dbTradeLotService;
        _tradeLotRepository = tradeLotRepository;
        _uomCategoryRepository = uomCategoryRepository;
        _uomRepository = uomRepository;
        _userRepository = userRepository;
        _vehicleRepository = vehicleRepository;
        _reportFileService = reportFileService;
        
        // Runs a full sync on each Connected event, but only after one complete SyncAll has
        // finished. This keeps a connection made during startup from starting a second,
        // overlapping sync.
        _apiClient.Connected += async () =>
        {
            if (IsInitialSyncDone)
                await SyncAll();
        };
    }
    
    /// <summary>
    /// Calls inside one Task.WhenAll run concurrently, and each await waits for the whole batch, so
    /// a table synced in a later batch can rely on the earlier tables already being in the local
    /// store. An exception in any call propagates from its WhenAll and stops all later batches.
    /// </summary>
    public async Task SyncAll()
    {
        // Report files and users go first, before any other table.
        await Task.WhenAll(
            SyncReportFiles(),
            SyncUsers()
        );
        
        // Second batch: tables that do not depend on one another. They include UOM categories,
        // terminal templates and series, which later batches or the per-series loops build on.
        await Task.WhenAll(
            SyncAddresses(),
            SyncCarriers(),
            SyncCompany(),
            SyncCustomers(),
            SyncEggGrades(),
            SyncEggProductionSystems(),
            SyncEggSizes(),
            SyncEmployees(),
            SyncHandlingUnitTypes(),
            SyncLocationTypes(),
            SyncLotTypes(),
            SyncSeries(),
            SyncSuppliers(),
            SyncTradeLots(),
            SyncTerminalTemplates(),
            SyncUOMCategories(),
            SyncVehicles()
        );
        
        // Runs after batch two, so UOMs follow UOM categories and template screens follow terminal
        // templates.
        await Task.WhenAll(
            SyncDrivers(),
            SyncLocations(),
            SyncPackSpecs(),
            SyncTerminalTemplateScreens(),
            SyncUOMs()
        );
        
        // Products and pack spec levels run only after UOMs, locations and pack specs are stored.
        await Task.WhenAll(
            SyncPackSpecLevels(),
            SyncProducts()
        );
        
        // Rows that tie products to pack specs, handling unit types and packaging, so they run
        // after products exist locally.
        await Task.WhenAll(
            SyncPackSpecMaterials(),
            SyncPackSpecProducts(),
            SyncProductHandlingUnitTypeMappings(),
            SyncProductPackagings()
        );
        
        // Guid.Parse throws if the saved TerminalId is missing or not a GUID, which ends SyncAll
        // before any transactional data is touched.
        var settings = _settingsManager.LoadSettings();
        _terminalId = Guid.Parse(settings.TerminalId);
        // _terminalId must be set on the line above, because SyncTerminals looks the terminal up
        // by it.
        await Task.WhenAll(SyncTerminals());
        // The local row is read back after SyncTerminals has written it. Its SeriesId must have a
        // value; otherwise .Value throws and SyncAll stops here.
        _terminal = await _terminalRepository.FindByIdAsync(_terminalId);
        _seriesId = _terminal.SeriesId!.Value;
        
        // Both calls filter by _seriesId, which is set just above.
        await Task.WhenAll(
            SyncHandlingUnits(),
            SyncLots()
        );
        
        // Documents come last because their allocations point at handling units and lots, and
        // SyncRemoteDocuments needs _terminal.
        await Task.WhenAll(
            SyncDocuments()
        );
        
        // this should run after everything has been synchronized.
        IsInitialSyncDone = true;
    }
    
    /// <summary>
    /// No watermark here: the full address list is fetched and passed to SyncManyAsync on every
    /// pass.
    /// </summary>
    public async Task SyncAddresses()
    {
        var remoteItems = await _apiHub.Address_GetAllAsync();
        await _addressRepository.SyncManyAsync(remoteItems);
    }
    
    /// <summary>
    /// Watermark pattern used by most methods below. The newest local update time decides the
    /// fetch. With no value, the whole remote list is requested; otherwise only rows the server
    /// changed since that time are requested. Both requests here include deleted rows.
    /// </summary>
    public async Task SyncCarriers()
    {
        var lastUpdatedAt = await _carrierRepository.GetLastUpdatedAt();
        List<Carrier> remoteItems;
        if (lastUpdatedAt == null)
            remoteItems = await _apiHub.Carrier_GetAllAsync(carrierFilter: null, includes: null, includeDeleted:true);
        else
            remoteItems = await _apiHub.Carrier_GetUpdatedSinceAsync(lastUpdatedAt.Value, includes: null, includeDeleted: true);
        await _carrierRepository.SyncManyAsync(remoteItems);
    }
    
    /// <summary>
    /// The hub returns a single company, so it is wrapped in a one-element collection to reuse
    /// SyncManyAsync.
    /// </summary>
    public async Task SyncCompany()
    {
        var remoteItem = await _apiHub.Company_GetAsync();
        await _companyRepository.SyncManyAsync([remoteItem]);
    }
    
    /// <summary>
    /// The first fill leaves out deleted customers. Incremental passes include deleted rows, so
    /// later deletions still reach SyncManyAsync.
    /// </summary>
    public async Task SyncCustomers()
    {
        var lastUpdatedAt = await _customerRepository.GetLastUpdatedAt();
        List<Customer> remoteItems;
        if (lastUpdatedAt == null)
            remoteItems = await _apiHub.Customer_GetAllAsync(customerFilter: null, includes: null, includeDeleted: false);
        else
            remoteItems = await _apiHub.Customer_GetUpdatedSinceAsync(lastUpdatedAt.Value, includes: null, includeDeleted: true);
        await _customerRepository.SyncManyAsync(remoteItems);
    }
    
    public async Task SyncEggGrades()
    {
        var lastUpdatedAt = await _eggGradeRepository.GetLastUpdatedAt();
        List<EggGrade> remoteItems;
        if (lastUpdatedAt == null)
            remoteItems = await _apiHub.EggGrade_GetAllAsync(includes: null, includeDeleted: true);
        else
            remoteItems = await _apiHub.EggGrade_GetAllAsync(includes: null, includeDeleted: true);
        await _eggGradeRepository.SyncManyAsync(remoteItems);
    }
    
    /// <summary>
    /// Same pattern as customers: deleted rows are left out on the first fill and included in
    /// incremental fetches.
    /// </summary>
    public async Task SyncEggProductionSystems()
    {
        var lastUpdatedAt = await _eggProductionSystemRepository.GetLastUpdatedAt();
        List<EggProductionSystem> remoteItems;
        if (lastUpdatedAt == null)
            remoteItems = await _apiHub.EggProductionSystem_GetAllAsync(includes: null, includeDeleted: false);
        else
            remoteItems = await _apiHub.EggProductionSystem_GetUpdatedSinceAsync(lastUpdatedAt.Value, includes: null, includeDeleted: true);
        await _eggProductionSystemRepository.SyncManyAsync(remoteItems);
    }
    
    public async Task SyncEggSizes()
    {
        var lastUpdatedAt = await _eggSizeRepository.GetLastUpdatedAt();
        List<EggSize> remoteItems;
        if (lastUpdatedAt == null)
            remoteItems = await _apiHub.EggSize_GetAllAsync(includes: null, includeDeleted: true);
        else
            remoteItems = await _apiHub.EggSize_GetAllAsync(includes: null, includeDeleted: true );
        await _eggSizeRepository.SyncManyAsync(remoteItems);
    }
    
    /// <summary>
    /// Same pattern as customers: deleted employees are fetched only on incremental passes.
    /// </summary>
    public async Task SyncEmployees()
    {
        var lastUpdatedAt = await _employeeRepository.GetLastUpdatedAt();
        List<Employee> remoteItems;
        if (lastUpdatedAt == null)
            remoteItems = await _apiHub.Employee_GetAllAsync(includes: null, includeDeleted: false);
        else
            remoteItems = await _apiHub.Employee_GetUpdatedSinceAsync(lastUpdatedAt.Value, includes: null, includeDeleted: true);
        await _employeeRepository.SyncManyAsync(remoteItems);
    }
    
    /// <summary>
    /// Push comes before pull. This terminal's own rows reach the server before the server's
    /// changes for every series are written locally.
    /// </summary>
    public async Task SyncHandlingUnits()
    {
        await SyncLocalHandlingUnits();
        await SyncRemoteHandlingUnits();
    }
    
    /// <summary>
    /// Uploads every local handling unit in this terminal's series, deleted ones included, on each
    /// call, not only the changed ones. The server call is skipped when there are none.
    /// </summary>
    public async Task SyncLocalHandlingUnits()
    {
        var handlingUnitFilter = new HandlingUnitFilter
        {
            SeriesId = _seriesId,
        };
        
        var localLastUpdatedAt = await _handlingUnitRepository.GetLastUpdatedAtAsync(handlingUnitFilter);
        var localHandlingUnits = await _handlingUnitRepository.GetAllAsync(filter: handlingUnitFilter, includeDeleted: true);
        
        if (localHandlingUnits.Count > 0)
            await _apiHub.HandlingUnit_SyncManyAsync(localHandlingUnits);
    }
    
    /// <summary>
    /// Loops over every series stored locally, not just this terminal's, so units created by other
    /// terminals are pulled as well. Each series costs two watermark calls plus at most one fetch.
    /// </summary>
    public async Task SyncRemoteHandlingUnits()
    {
        var seriesItems = await _seriesRepository.GetAllAsync();
        foreach (var seriesItem in seriesItems)
        {
            var handlingUnitFilter = new HandlingUnitFilter { SeriesId = seriesItem.Id };
            var remoteLastUpdatedAt = await _apiHub.HandlingUnit_GetLastUpdatedAtAsync(handlingUnitFilter);
            var localLastUpdatedAt = await _handlingUnitRepository.GetLastUpdatedAtAsync(handlingUnitFilter);
            // A null server watermark means the server has no handling units for this series, so
            // nothing is fetched.
            if (remoteLastUpdatedAt != null)
            {
                List<HandlingUnit> remoteHandlingUnits;
                // With no local rows for the series, the whole series list is fetched. Otherwise,
                // if the newest local row is stamped T, only rows updated since T are requested.
                if (localLastUpdatedAt == null)
                    remoteHandlingUnits = await _apiHub.HandlingUnit_GetAllAsync(handlingUnitFilter);
                else
                    remoteHandlingUnits = await _apiHub.HandlingUnit_GetUpdatedSinceAsync(localLastUpdatedAt.Value, handlingUnitFilter);

                // An incremental fetch can return nothing, and then the local write is skipped.
                if (remoteHandlingUnits.Count > 0)
                    await _handlingUnitRepository.SyncManyAsync(remoteHandlingUnits);
            }
        }
    }
    
    public async Task SyncLocationTypes()
    {
        var lastUpdatedAt = await _locationTypeRepository.GetLastUpdatedAt();
        List<LocationType> remoteItems;
        if (lastUpdatedAt == null)
            remoteItems = await _apiHub.LocationType_GetAllAsync(includes: null, includeDeleted: false);
        else
            remoteItems = await _apiHub.LocationType_GetUpdatedSinceAsync(lastUpdatedAt.Value, includes: null, includeDeleted: true);
        await _locationTypeRepository.SyncManyAsync(remoteItems);
    }
    
    public async Task SyncLotTypes()
    {
        var lastUpdatedAt = await _lotTypeRepository.GetLastUpdatedAt();
        List<LotType> remoteItems;
        if (lastUpdatedAt == null)
            remoteItems = await _apiHub.LotType_GetAllAsync(includes: null, includeDeleted: false);
        else
            remoteItems = await _apiHub.LotType_GetUpdatedSinceAsync(lastUpdatedAt.Value, includes: null, includeDeleted: true);
        await _lotTypeRepository.SyncManyAsync(remoteItems);
    }
    
    public async Task SyncUOMs()
    {
        var lastUpdatedAt = await _uomRepository.GetLastUpdatedAt();
        List<UOM> remoteItems;
        if (lastUpdatedAt == null)
            remoteItems = await _apiHub.UOM_GetAllAsync(includes: null, includeDeleted: false);
        else
            remoteItems = await _apiHub.UOM_GetUpdatedSinceAsync(lastUpdatedAt.Value, includes: null, includeDeleted: true);
        await _uomRepository.SyncManyAsync(remoteItems);
    }
    
    public async Task SyncDrivers()
    {
        var lastUpdatedAt = await _driverRepository.GetLastUpdatedAt();
        List<Driver> remoteItems;
        if (lastUpdatedAt == null)
            remoteItems = await _apiHub.Driver_GetAllAsync(includes: null, includeDeleted: false);
        else
            remoteItems = await _apiHub.Driver_GetUpdatedSinceAsync(lastUpdatedAt.Value, includes: null, includeDeleted: true);
        await _driverRepository.SyncManyAsync(remoteItems);
    }
    
    public async Task SyncLocations()
    {
        var lastUpdatedAt = await _locationRepository.GetLastUpdatedAt();
        List<Location> remoteItems;
        if (lastUpdatedAt == null)
            remoteItems = await _apiHub.Location_GetAllAsync(locationFilter: null, includes: null, includeDeleted: false);
        else
            remoteItems = await _apiHub.Location_GetUpdatedSinceAsync(lastUpdatedAt.Value, includes: null, includeDeleted: true);
        
        // Locations are split by ParentId so that top-level locations are stored before their
        // sub-locations. For example, a fetch with one building and two rooms under it is written
        // as [building], then [room, room].
        List<Location> parentLocations = remoteItems.Where(l => l.ParentId == null).ToList();
        List<Location> subLocations = remoteItems.Where(l => l.ParentId != null).ToList();
        
        await _locationRepository.SyncManyAsync(parentLocations);
        // A sub-location whose parent is not in this fetch relies on the parent already being
        // stored from an earlier pass.
        await _locationRepository.SyncManyAsync(subLocations);
    }
    
    public async Task SyncHandlingUnitTypes()
    {
        var lastUpdatedAt = await _handlingUnitTypeRepository.GetLastUpdatedAt();
        List<HandlingUnitType> remoteItems;
        if (lastUpdatedAt == null)
            remoteItems = await _apiHub.HandlingUnitType_GetAllAsync(includes: null, includeDeleted: false);
        else
            remoteItems = await _apiHub.HandlingUnitType_GetUpdatedSinceAsync(lastUpdatedAt.Value, includes: null, includeDeleted: true);
        await _handlingUnitTypeRepository.SyncManyAsync(remoteItems);
    }
    
    public async Task SyncProductHandlingUnitTypeMappings()
    {
        var lastUpdatedAt = await _productHandlingUnitTypeMappingRepository.GetLastUpdatedAt();
        List<ProductHandlingUnitTypeMapping> remoteItems;
        if (lastUpdatedAt == null)
            remoteItems = await _apiHub.ProductHandlingUnitTypeMapping_GetAllAsync(null, [], includeDeleted: true);
        else
            remoteItems = await _apiHub.ProductHandlingUnitTypeMapping_GetAllAsync(null, [], includeDeleted: true);
        await _productHandlingUnitTypeMappingRepository.SyncManyAsync(remoteItems);
    }
    
    /// <summary>
    /// Uses the "Api" packaging service, not the hub. It fetches every packaging row, deleted ones
    /// included, on each pass.
    /// </summary>
    public async Task SyncProductPackagings()
    {
        var remoteItems = await _apiProductPackagingService.GetAllAsync(includeDeleted: true);
        await _productPackagingRepository.SyncAllAsync(remoteItems);
    }
    
    /// <summary>
    /// Products are fetched with the hub's default arguments, and the same watermark switch as
    /// above chooses a full or incremental fetch.
    /// </summary>
    public async Task SyncProducts()
    {
        var lastUpdatedAt = await _productRepository.GetLastUpdatedAt();
        List<Product> remoteItems;
        if (lastUpdatedAt == null)
            remoteItems = await _apiHub.Product_GetAllAsync();
        else
            remoteItems = await _apiHub.Product_GetUpdatedSinceAsync(lastUpdatedAt.Value);
        await _productRepository.SyncManyAsync(remoteItems);
    }
    
    public async Task SyncPackSpecs()
    {
        var lastUpdatedAt = await _packSpecRepository.GetLastUpdatedAt();
        List<PackSpec> remoteItems;
        if (lastUpdatedAt == null)
            remoteItems = await _apiHub.PackSpec_GetAllAsync([], true);
        else
            remoteItems = await _apiHub.PackSpec_GetAllAsync([], true);
        await _packSpecRepository.SyncAllAsync(remoteItems);
    }
    
    public async Task SyncPackSpecLevels()
    {
        var lastUpdatedAt = await _packSpecLevelRepository.GetLastUpdatedAt();
        List<PackSpecLevel> remoteItems;
        if (lastUpdatedAt == null)
            remoteItems = await _apiHub.PackSpecLevel_GetAllAsync([], true);
        else
            remoteItems = await _apiHub.PackSpecLevel_GetAllAsync([], true);
        await _packSpecLevelRepository.SyncAllAsync(remoteItems);
    }
    
    public async Task SyncPackSpecMaterials()
    {
        var lastUpdatedAt = await _packSpecMaterialRepository.GetLastUpdatedAt();
        List<PackSpecMaterial> remoteItems;
        if (lastUpdatedAt == null)
            remoteItems = await _apiHub.PackSpecMaterial_GetAllAsync();
        else
            remoteItems = await _apiHub.PackSpecMaterial_GetAllAsync();
        await _packSpecMaterialRepository.SyncAllAsync(remoteItems);
    }
    
    public async Task SyncPackSpecProducts()
    {
        var lastUpdatedAt = await _packSpecProductRepository.GetLastUpdatedAt();
        List<PackSpecProduct> remoteItems;
        if (lastUpdatedAt == null)
            remoteItems = await _apiHub.PackSpecProduct_GetAllAsync();
        else
            remoteItems = await _apiHub.PackSpecProduct_GetAllAsync();
        await _packSpecProductRepository.SyncAllAsync(remoteItems);
    }
    
    /// <summary>
    /// The local series table filled here drives the per-series loops in SyncRemoteHandlingUnits
    /// and SyncRemoteDocuments.
    /// </summary>
    public async Task SyncSeries()
    {
        var lastUpdatedAt = await _seriesRepository.GetLastUpdatedAt();
        List<Series> remoteItems;
        if (lastUpdatedAt == null)
            remoteItems = await _apiHub.Series_GetAllAsync(includeDeleted: false);
        else
            remoteItems = await _apiHub.Series_GetUpdatedSinceAsync(lastUpdatedAt.Value, includes: null, includeDeleted: true);
        await _seriesRepository.SyncManyAsync(remoteItems);
    }
    
    public async Task SyncSuppliers()
    {
        var lastUpdatedAt = await _supplierRepository.GetLastUpdatedAt();
        List<Supplier> remoteItems;
        if (lastUpdatedAt == null)
            remoteItems = await _apiHub.Supplier_GetAllAsync();
        else
            remoteItems = await _apiHub.Supplier_GetUpdatedSinceAsync(lastUpdatedAt.Value); 
        await _supplierRepository.SyncManyAsync(remoteItems);
    }
    
    /// <summary>
    /// Fetches all trade lots, deleted ones included, through the "Api" service on every pass, with
    /// no watermark.
    /// </summary>
    public async Task SyncTradeLots()
    {
        var remoteItems = await _apiTradeLotService.GetAllAsync(includeDeleted: true);
        await _tradeLotRepository.SyncAllAsync(remoteItems);
    }
    
    /// <summary>
    /// Brings this terminal and every other terminal from the server into the local store. It then
    /// decides, by UpdatedAt, whether this terminal's own record is pushed up or overwritten
    /// locally.
    /// </summary>
    public async Task SyncTerminals()
    {
        // Get current local terminal
        var currentTerminal = await _terminalRepository.FindByIdAsync(_terminalId) ;
        // First throws InvalidOperationException if the server list does not contain this
        // terminal's id, and that ends SyncAll.
        var remoteTerminals = await _apiHub.Terminal_GetAllAsync();
        var remoteTerminal = remoteTerminals.First(t => t.Id == _terminalId);
        // With no local copy yet, the remote record stands in as current. Its UpdatedAt then
        // equals the remote one, so the comparison below writes the remote record locally.
        if (currentTerminal == null)
            currentTerminal = remoteTerminal;
        var otherTerminals = remoteTerminals.Where(t => t.Id != currentTerminal.Id).ToList();
        
        // Storing the existing references in the other terminals
        var referenceMap = otherTerminals.ToDictionary(
            t => t.Id!.Value,  
            t => new
            {
                t.DocumentPrinterTerminalId,
                t.PalletLabelPrinterTerminalId,
                t.PackagingLabelPrinterTerminalId,
                t.ExpPalletLabelPrinterTerminalId
            });
        
        // Setting each printer to null
        foreach (var remoteTerminalItem in otherTerminals)
        {
            // Other terminals point at one another through these printer ids. Writing them first
            // with the links cleared stores every row without relying on the order the rows are
            // written in. The dictionary above keeps the links so the second write can restore
            // them.
            remoteTerminalItem.DocumentPrinterTerminalId = null;
            remoteTerminalItem.PalletLabelPrinterTerminalId = null;
            remoteTerminalItem.PackagingLabelPrinterTerminalId = null;
            remoteTerminalItem.ExpPalletLabelPrinterTerminalId = null;
        }
        await _terminalRepository.SyncManyAsync(otherTerminals);
        
        // Re-assigning the stored references for each terminal
        foreach (var remoteTerminalItem in otherTerminals)
        {
            // The map is keyed by Id, so ToDictionary above throws on duplicate ids and .Value
            // throws on a terminal without an id.
            var references = referenceMap[remoteTerminalItem.Id!.Value];
            // EggGraderId is cleared in this pass and is not restored, so other terminals are
            // stored locally without it.
            remoteTerminalItem.EggGraderId = null;
            remoteTerminalItem.DocumentPrinterTerminalId = references.DocumentPrinterTerminalId;
            remoteTerminalItem.PalletLabelPrinterTerminalId = references.PalletLabelPrinterTerminalId;
            remoteTerminalItem.PackagingLabelPrinterTerminalId = references.PackagingLabelPrinterTerminalId;
            remoteTerminalItem.ExpPalletLabelPrinterTerminalId = references.ExpPalletLabelPrinterTerminalId;
        }
        await _terminalRepository.SyncManyAsync(otherTerminals);
        
        // Synchronizing all the local changes with the server
        if (currentTerminal.UpdatedAt > remoteTerminal.UpdatedAt)
        {
            await _apiHub.Terminal_UpdateAsync(currentTerminal);
        }
        else if (currentTerminal.UpdatedAt <= remoteTerminal.UpdatedAt)
        {
            await _terminalRepository.SyncAsync(remoteTerminal);
        }
        await _terminalRepository.SyncManyAsync(otherTerminals);
    }
    
    /// <summary>
    /// Fetches the full template list on every pass, and SyncAllAsync receives all of it.
    /// </summary>
    public async Task SyncTerminalTemplates()
    {
        var lastUpdatedAt = await _terminalTemplateRepository.GetLastUpdatedAt();
        var remoteItems = await _apiHub.TerminalTemplate_GetAllAsync();
        await _terminalTemplateRepository.SyncAllAsync(remoteItems);
    }
    
    /// <summary>
    /// No watermark: every screen is fetched each time. This runs after templates in SyncAll's
    /// batch order.
    /// </summary>
    public async Task SyncTerminalTemplateScreens()
    {
        var remoteItems = await _apiHub.TerminalTemplateScreen_GetAllAsync(); 
        await _terminalTemplateScreenRepository.SyncAllAsync(remoteItems);
    }
    
    /// <summary>
    /// Users go in SyncAll's first batch. The watermark switch picks a full or incremental fetch
    /// with the hub's defaults.
    /// </summary>
    public async Task SyncUsers()
    {
        var lastUpdatedAt = await _userRepository.GetLastUpdatedAt();
        List<User> remoteItems;
        if (lastUpdatedAt == null)
            remoteItems = await _apiHub.User_GetAllAsync();
        else
            remoteItems = await _apiHub.User_GetUpdatedSinceAsync(lastUpdatedAt.Value);
        await _userRepository.SyncManyAsync(remoteItems);
    }
    
    /// <summary>
    /// The first fill requests non-deleted categories only. Later passes pass a watermark to the
    /// incremental call.
    /// </summary>
    public async Task SyncUOMCategories()
    {
        var lastUpdatedAt = await _uomCategoryRepository.GetLastUpdatedAt();
        List<UOMCategory> remoteItems;
        if (lastUpdatedAt == null)
            remoteItems = await _apiHub.UOMCategory_GetAllAsync(includeDeleted: false);
        else
            remoteItems = await _apiHub.UOMCategory_GetUpdatedSinceAsync(lastUpdatedAt.Value, null, true);
        await _uomCategoryRepository.SyncManyAsync(remoteItems);
    }
    
    public async Task SyncVehicles()
    {
        var lastUpdatedAt = await _vehicleRepository.GetLastUpdatedAt();
        List<Vehicle> remoteItems;
        if (lastUpdatedAt == null)
            remoteItems = await _apiHub.Vehicle_GetAllAsync(includes: null, includeDeleted: false);
        else
            remoteItems = await _apiHub.Vehicle_GetUpdatedSinceAsync(lastUpdatedAt.Value, includes: null, includeDeleted: true);
        await _vehicleRepository.SyncManyAsync(remoteItems);
    }
    
    /// <summary>
    /// Push before pull, as with handling units: this series' local lots go up before the full
    /// remote list comes down.
    /// </summary>
    public async Task SyncLots()
    {
        await SyncLocalLots();
        await SyncRemoteLots();
    }

    /// <summary>
    /// Sends every local lot in this terminal's series on each call, whether or not it has changed.
    /// The call is skipped when there are none.
    /// </summary>
    public async Task SyncLocalLots()
    {
        var lotFilter = new LotFilter
        {
            SeriesId = _seriesId,
        };

        var localLastUpdatedAt = await _lotRepository.GetLastUpdatedAtAsync(lotFilter);
        var localLots = await _lotRepository.GetAllAsync(lotFilter);
        
        if (localLots.Count > 0)
            await _apiHub.Lot_SyncManyAsync(localLots);
    }

    /// <summary>
    /// No series filter and no watermark, so every lot on the server is fetched and written on each
    /// pass.
    /// </summary>
    public async Task SyncRemoteLots()
    {
        var remoteLots = await _apiHub.Lot_GetAllAsync();
        await _lotRepository.SyncManyAsync(remoteLots);
    }
    
    /// <summary>
    /// The upload runs first, so a document edited locally is sent before the server's changes for
    /// the same series and warehouse are pulled back.
    /// </summary>
    public async Task SyncDocuments()
    {
        await SyncLocalDocuments();
        await SyncRemoteDocuments();
    }
    
    /// <summary>
    /// The watermark for the upload is taken from the server, not the local store. If the server's
    /// newest document for this series is stamped T, only local documents changed since T are sent.
    /// If the server has none, every local document in the series is sent.
    /// </summary>
    public async Task SyncLocalDocuments()
    {
        var remoteLastUpdatedAt = await _apiDocumentService.GetLastUpdatedAtAsync(seriesId: _seriesId);
        var localLastUpdatedAt = await _dbDocumentService.GetLastUpdatedAtAsync(seriesId: _seriesId);
        // Lines, their allocations and packaging material allocations are loaded, so they travel
        // to the server together with each document.
        string[] includes = ["DocumentLines", "DocumentLines.DocumentLineAllocations", "PackagingMaterialAllocations"];
        List<Document> localDocuments;
        
        if (remoteLastUpdatedAt is null)
        {
            var filter = new DocumentFilter { SeriesId = _seriesId };
            localDocuments = await _dbDocumentService.GetAllAsync(filter: filter, includes: includes);
        }
        else
            localDocuments = await _dbDocumentService.GetUpdatedSinceAsync(remoteLastUpdatedAt.Value, seriesId: _seriesId, includes: includes);
        
        if (localDocuments.Count > 0)
            await _apiDocumentService.SyncManyAsync(localDocuments);
        
        // the grade transfer documents have no series and should be syncronyzed independently
        var gradeTransferDocumentsFilter = new DocumentFilter { DocumentTypeId = DocumentType.GTId };
        // Every local grade transfer document is uploaded on each pass, with no watermark, in
        // addition to the series-filtered set above.
        var gradeTransferDocuments = await _dbDocumentService.GetAllAsync(filter: gradeTransferDocumentsFilter, includes: includes);
        if (gradeTransferDocuments.Count > 0)
            await _apiDocumentService.SyncManyAsync(gradeTransferDocuments);
    }
    
    /// <summary>
    /// Pulls server documents for each pair of local series and stock-holding warehouse in the
    /// terminal's building.
    /// </summary>
    public async Task SyncRemoteDocuments()
    {
        var includes = new[] { "DocumentLines", "DocumentLines.DocumentLineAllocations", "PackagingMaterialAllocations" };
        // The terminal must have a LocationId and the location must exist locally, or this throws.
        var terminalLocation = await _locationRepository.FindByIdAsync(_terminal.LocationId!.Value);
        // If the terminal sits in a room whose ParentId is building B, B is used. If its location
        // has no parent, the location itself counts as the building.
        var terminalBuildingId = terminalLocation.ParentId ?? terminalLocation.Id!.Value;
        var series = await _seriesRepository.GetAllAsync();
        // Only direct children of the building that are flagged HasStock are treated as
        // warehouses.
        var warehouses = await _locationRepository.GetAllAsync( new LocationFilter { ParentId = terminalBuildingId , HasStock = true});
        // The number of server round trips grows with series times warehouses. For example, three
        // series and two warehouses give six pairs, each with two watermark calls and possibly one
        // fetch.
        foreach (var seriesItem in series)
        {
            foreach (var warehouse in warehouses)
            {
                var remoteLastUpdatedAt = await _apiDocumentService.GetLastUpdatedAtAsync(seriesItem.Id, warehouse.Id);
                // The server holds no documents for this pair, so there is nothing to pull.
                if (remoteLastUpdatedAt is null)
                    continue;
                var localLastUpdatedAt = await _dbDocumentService.GetLastUpdatedAtAsync(seriesItem.Id, warehouse.Id);
                // With nothing stored locally for the pair, DateTime.MinValue makes the fetch
                // return every server document for it.
                localLastUpdatedAt ??= DateTime.MinValue;
                List<Document> remoteDocuments = await _apiDocumentService.GetUpdatedSinceAsync(localLastUpdatedAt.Value, seriesItem.Id, warehouse.Id, includes);
                if (remoteDocuments.Count > 0)
                    await _dbDocumentService.SyncManyAsync(remoteDocuments);
            }
            
        }
    }
    
    /// <summary>
    /// Uploads one document together with the documents returned by GetDocumentWithRelatedList. The
    /// handling units and lots their allocations refer to are sent first, so they reach the server
    /// before the documents that use them. The documents returned by the server are passed back to
    /// the caller.
    /// </summary>
    public async Task<List<Document>> SyncDocumentWithRelated(Guid documentId)
    {
        string[] documentIncludes = ["DocumentLines", "DocumentLines.DocumentLineAllocations", "PackagingMaterialAllocations"];
        var documents = await _dbDocumentService.GetDocumentWithRelatedList(documentId, documentIncludes);
        // Both the origin and destination units of each allocation are collected, with nulls
        // dropped and repeats removed. For example, allocations (dest B, origin A) and (dest none,
        // origin A) give B, A, A, which Distinct reduces to [B, A].
        var handlingUnitIds = documents
            .SelectMany(d => d.DocumentLines)
            .SelectMany(dl => dl.DocumentLineAllocations)
            .SelectMany(dla => new[] { dla.DestinationHandlingUnitId, dla.OriginHandlingUnitId })
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .Distinct()
            .ToList();

        List<HandlingUnit> handlingUnits = await _handlingUnitRepository.GetByIdsAsync(handlingUnitIds);
        if (handlingUnits.Count > 0)
            await _apiHub.HandlingUnit_SyncManyAsync(handlingUnits);
        
        // Lot ids come only from allocations, so a lot that no allocation refers to is not
        // uploaded here.
        var lotIds = documents
            .SelectMany(d => d.DocumentLines)
            .SelectMany(dl => dl.DocumentLineAllocations)
            .Select(dla => dla.LotId)
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .Distinct()
            .ToList();

        var currentLots = await _lotRepository.GetByIdsAsync(lotIds);
        
        if (currentLots.Count > 0)
            await _apiHub.Lot_SyncManyAsync(currentLots);
        
        // The result is whatever the server returns for the uploaded documents. TrySyncDocument
        // counts it to decide success.
        return await _apiDocumentService.SyncManyAsync(documents);
    }

    /// <summary>
    /// Sends only the single document with its lines and allocations. Packaging material
    /// allocations and the related handling units and lots are not included. A missing id throws a
    /// plain Exception.
    /// </summary>
    public async Task<List<Document>> SyncDocument(Guid documentId)
    {
        string[] documentIncludes = ["DocumentLines", "DocumentLines.DocumentLineAllocations" ];
        var localDocument = await _dbDocumentService.FindByIdAsync(documentId, documentIncludes);
        if (localDocument is null)
            throw new Exception("Document is null");
        return await _apiDocumentService.SyncManyAsync([localDocument]);
    }
    
    /// <summary>
    /// Returns false without a network call when offline. Any exception from the upload is caught
    /// and also turns into false, so callers cannot tell a failure from an empty server reply.
    /// </summary>
    public async Task<bool> TrySyncDocument(Guid documentId)
    {
        if (!_apiClient.IsConnected)
            return false;
            
        try
        {
            var updatedDocuments = await SyncDocumentWithRelated(documentId);
            // Success means the server returned at least one document.
            return updatedDocuments.Count >= 1;
        }
        catch (Exception)
        {
            return false;
        }
    }
    
    /// <summary>
    /// Report file metadata and data are fetched together (includeData: true), in full on the first
    /// fill and only changes since the newest local report file afterwards.
    /// </summary>
    public async Task SyncReportFiles()
    {
        var lastUpdatedAt = await _reportFileService.GetLastUpdatedAt();
        List<ReportFile> remoteData;
        if (lastUpdatedAt == null)
        {
            remoteData = await _apiHub.ReportFile_GetAllAsync(includeData: true);
        }
        else
        {
            remoteData = await _apiHub.ReportFile_GetUpdatedSinceAsync(lastUpdatedAt.Value, includeData: true);
        }
        
        await _reportFileService.SyncManyAsync(remoteData);
    }
    

}
