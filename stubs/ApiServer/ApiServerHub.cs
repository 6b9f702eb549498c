// Stand-in for the central server: its hub, answering each call from the server's own repositories.
using Microsoft.Extensions.DependencyInjection;
using Shared.Client.Interfaces;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DB.Interfaces;
using Shared.Interfaces;

namespace ApiServer;

public class ApiServerHub(IServiceProvider server) : IApiHub
{
    private T Get<T>() where T : notnull => server.GetRequiredService<T>();

    public Task<List<Address>> Address_GetAllAsync() => Get<IAddressRepository>().GetAllAsync();
    public Task<List<Carrier>> Carrier_GetAllAsync(CarrierFilter? carrierFilter = null, string[]? includes = null, bool includeDeleted = false) => Get<ICarrierRepository>().GetAllAsync(carrierFilter, includes, includeDeleted);
    public Task<List<Carrier>> Carrier_GetUpdatedSinceAsync(DateTime dateTime, string[]? includes = null, bool includeDeleted = false) => Get<ICarrierRepository>().GetUpdatedSinceAsync(dateTime, includes, includeDeleted);
    public Task<Company> Company_GetAsync() => Get<ICompanyService>().GetAsync();
    public Task<List<Customer>> Customer_GetAllAsync(CustomerFilter? customerFilter = null, string[]? includes = null, bool includeDeleted = false) => Get<ICustomerRepository>().GetAllAsync(customerFilter, includes, includeDeleted);
    public Task<List<Customer>> Customer_GetUpdatedSinceAsync(DateTime dateTime, string[]? includes = null, bool includeDeleted = false) => Get<ICustomerRepository>().GetUpdatedSinceAsync(dateTime, includes, includeDeleted);
    public Task<List<Driver>> Driver_GetAllAsync(string[]? includes = null, bool includeDeleted = false) => Get<IDriverRepository>().GetAllAsync(includes, includeDeleted);
    public Task<List<Driver>> Driver_GetUpdatedSinceAsync(DateTime dateTime, string[]? includes = null, bool includeDeleted = false) => Get<IDriverRepository>().GetUpdatedSinceAsync(dateTime, includes, includeDeleted);
    public Task<List<EggGrade>> EggGrade_GetAllAsync(string[]? includes = null, bool includeDeleted = false) => Get<IEggGradeRepository>().GetAllAsync(includes, includeDeleted);
    public Task<List<EggProductionSystem>> EggProductionSystem_GetAllAsync(string[]? includes = null, bool includeDeleted = false) => Get<IEggProductionSystemRepository>().GetAllAsync(includes, includeDeleted);
    public Task<List<EggProductionSystem>> EggProductionSystem_GetUpdatedSinceAsync(DateTime dateTime, string[]? includes = null, bool includeDeleted = false) => Get<IEggProductionSystemRepository>().GetUpdatedSinceAsync(dateTime, includes, includeDeleted);
    public Task<List<EggSize>> EggSize_GetAllAsync(string[]? includes = null, bool includeDeleted = false) => Get<IEggSizeRepository>().GetAllAsync(includes, includeDeleted);
    public Task<List<Employee>> Employee_GetAllAsync(string[]? includes = null, bool includeDeleted = false) => Get<IEmployeeRepository>().GetAllAsync(includes, includeDeleted);
    public Task<List<Employee>> Employee_GetUpdatedSinceAsync(DateTime dateTime, string[]? includes = null, bool includeDeleted = false) => Get<IEmployeeRepository>().GetUpdatedSinceAsync(dateTime, includes, includeDeleted);
    public Task<List<HandlingUnit>> HandlingUnit_GetAllAsync(HandlingUnitFilter filter) => Get<IHandlingUnitRepository>().GetAllAsync(filter);
    public Task<DateTime?> HandlingUnit_GetLastUpdatedAtAsync(HandlingUnitFilter filter) => Get<IHandlingUnitRepository>().GetLastUpdatedAtAsync(filter);
    public Task<List<HandlingUnit>> HandlingUnit_GetUpdatedSinceAsync(DateTime dateTime, HandlingUnitFilter filter) => Get<IHandlingUnitRepository>().GetUpdatedSinceAsync(dateTime, filter);
    public Task HandlingUnit_SyncManyAsync(List<HandlingUnit> handlingUnits) => Get<IHandlingUnitRepository>().SyncManyAsync(handlingUnits);
    public Task<List<HandlingUnitType>> HandlingUnitType_GetAllAsync(string[]? includes = null, bool includeDeleted = false) => Get<IHandlingUnitTypeRepository>().GetAllAsync(includes, includeDeleted);
    public Task<List<HandlingUnitType>> HandlingUnitType_GetUpdatedSinceAsync(DateTime dateTime, string[]? includes = null, bool includeDeleted = false) => Get<IHandlingUnitTypeRepository>().GetUpdatedSinceAsync(dateTime, includes, includeDeleted);
    public Task<List<Location>> Location_GetAllAsync(LocationFilter? locationFilter = null, string[]? includes = null, bool includeDeleted = false) => Get<ILocationRepository>().GetAllAsync(locationFilter, includes, includeDeleted);
    public Task<List<Location>> Location_GetUpdatedSinceAsync(DateTime dateTime, string[]? includes = null, bool includeDeleted = false) => Get<ILocationRepository>().GetUpdatedSinceAsync(dateTime, includes, includeDeleted);
    public Task<List<LocationType>> LocationType_GetAllAsync(string[]? includes = null, bool includeDeleted = false) => Get<ILocationTypeRepository>().GetAllAsync(includes, includeDeleted);
    public Task<List<LocationType>> LocationType_GetUpdatedSinceAsync(DateTime dateTime, string[]? includes = null, bool includeDeleted = false) => Get<ILocationTypeRepository>().GetUpdatedSinceAsync(dateTime, includes, includeDeleted);
    public Task<List<Lot>> Lot_GetAllAsync() => Get<ILotRepository>().GetAllAsync();
    public Task Lot_SyncManyAsync(List<Lot> lots) => Get<ILotRepository>().SyncManyAsync(lots);
    public Task<List<LotType>> LotType_GetAllAsync(string[]? includes = null, bool includeDeleted = false) => Get<ILotTypeRepository>().GetAllAsync(includes, includeDeleted);
    public Task<List<LotType>> LotType_GetUpdatedSinceAsync(DateTime dateTime, string[]? includes = null, bool includeDeleted = false) => Get<ILotTypeRepository>().GetUpdatedSinceAsync(dateTime, includes, includeDeleted);
    public Task<List<PackSpec>> PackSpec_GetAllAsync(string[] includes, bool includeDeleted) => Get<IPackSpecRepository>().GetAllAsync(includes, includeDeleted);
    public Task<List<PackSpecLevel>> PackSpecLevel_GetAllAsync(string[] includes, bool includeDeleted) => Get<IPackSpecLevelRepository>().GetAllAsync(includes, includeDeleted);
    public Task<List<PackSpecMaterial>> PackSpecMaterial_GetAllAsync() => Get<IPackSpecMaterialRepository>().GetAllAsync();
    public Task<List<PackSpecProduct>> PackSpecProduct_GetAllAsync() => Get<IPackSpecProductRepository>().GetAllAsync();
    public Task<List<Product>> Product_GetAllAsync() => Get<IProductRepository>().GetAllAsync();
    public Task<List<Product>> Product_GetUpdatedSinceAsync(DateTime dateTime) => Get<IProductRepository>().GetUpdatedSinceAsync(dateTime, includeDeleted: true);
    public Task<List<ProductHandlingUnitTypeMapping>> ProductHandlingUnitTypeMapping_GetAllAsync(ProductHandlingUnitTypeMappingFilter? filter, string[]? includes, bool includeDeleted = false) => Get<IProductHandlingUnitTypeMappingRepository>().GetAllAsync(filter, includes, includeDeleted);
    public async Task<List<ReportFile>> ReportFile_GetAllAsync(bool includeData = false) => WithData(await Get<IReportFileRepository>().GetAllAsync(), includeData);
    public async Task<List<ReportFile>> ReportFile_GetUpdatedSinceAsync(DateTime dateTime, bool includeData = false) => WithData(await Get<IReportFileRepository>().GetUpdatedSinceAsync(dateTime, includeDeleted: true), includeData);
    public Task<List<Series>> Series_GetAllAsync(string[]? includes = null, bool includeDeleted = false) => Get<ISeriesRepository>().GetAllAsync(includes, includeDeleted);
    public Task<List<Series>> Series_GetUpdatedSinceAsync(DateTime dateTime, string[]? includes = null, bool includeDeleted = false) => Get<ISeriesRepository>().GetUpdatedSinceAsync(dateTime, includes, includeDeleted);
    public Task<List<Supplier>> Supplier_GetAllAsync() => Get<ISupplierRepository>().GetAllAsync();
    public Task<List<Supplier>> Supplier_GetUpdatedSinceAsync(DateTime dateTime) => Get<ISupplierRepository>().GetUpdatedSinceAsync(dateTime, includeDeleted: true);
    public Task<List<Terminal>> Terminal_GetAllAsync() => Get<ITerminalRepository>().GetAllAsync();
    public Task Terminal_UpdateAsync(Terminal terminal) => Get<ITerminalRepository>().UpdateAsync(terminal);
    public Task<List<TerminalTemplate>> TerminalTemplate_GetAllAsync() => Get<ITerminalTemplateRepository>().GetAllAsync();
    public Task<List<TerminalTemplateScreen>> TerminalTemplateScreen_GetAllAsync() => Get<ITerminalTemplateScreenRepository>().GetAllAsync();
    public Task<List<UOM>> UOM_GetAllAsync(string[]? includes = null, bool includeDeleted = false) => Get<IUOMRepository>().GetAllAsync(includes, includeDeleted);
    public Task<List<UOM>> UOM_GetUpdatedSinceAsync(DateTime dateTime, string[]? includes = null, bool includeDeleted = false) => Get<IUOMRepository>().GetUpdatedSinceAsync(dateTime, includes, includeDeleted);
    public Task<List<UOMCategory>> UOMCategory_GetAllAsync(string[]? includes = null, bool includeDeleted = false) => Get<IUOMCategoryRepository>().GetAllAsync(includes, includeDeleted);
    public Task<List<UOMCategory>> UOMCategory_GetUpdatedSinceAsync(DateTime dateTime, string[]? includes, bool includeDeleted) => Get<IUOMCategoryRepository>().GetUpdatedSinceAsync(dateTime, includes, includeDeleted);
    public Task<List<User>> User_GetAllAsync() => Get<IUserRepository>().GetAllAsync();
    public Task<List<User>> User_GetUpdatedSinceAsync(DateTime dateTime) => Get<IUserRepository>().GetUpdatedSinceAsync(dateTime, includeDeleted: true);
    public Task<List<Vehicle>> Vehicle_GetAllAsync(string[]? includes = null, bool includeDeleted = false) => Get<IVehicleRepository>().GetAllAsync(includes, includeDeleted);
    public Task<List<Vehicle>> Vehicle_GetUpdatedSinceAsync(DateTime dateTime, string[]? includes = null, bool includeDeleted = false) => Get<IVehicleRepository>().GetUpdatedSinceAsync(dateTime, includes, includeDeleted);

    private static List<ReportFile> WithData(List<ReportFile> reportFiles, bool includeData)
    {
        if (!includeData)
        {
            reportFiles.ForEach(f => f.Data = null);
        }
        return reportFiles;
    }
}
