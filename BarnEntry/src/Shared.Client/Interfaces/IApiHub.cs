/*
 * Calls are named Entity_Action. Reads come as a full GetAllAsync or, for some entities, a
 * GetUpdatedSinceAsync that takes a point in time. Only HandlingUnit_SyncManyAsync,
 * Lot_SyncManyAsync and Terminal_UpdateAsync take entities and return no data.
 */
using Shared.Data.Entities;
using Shared.Data.Filters;

namespace Shared.Client.Interfaces;

/// <summary>The central server's hub: the calls the terminal makes to read and push data.</summary>
public interface IApiHub
{
    /// <summary>
    /// Takes no filter, includes or deleted flag, like the full reads of Lot, PackSpecMaterial,
    /// PackSpecProduct, Product, Supplier, Terminal, TerminalTemplate, TerminalTemplateScreen and
    /// User.
    /// </summary>
    Task<List<Address>> Address_GetAllAsync();
    /// <summary>
    /// The filter is offered only on the full read; Carrier_GetUpdatedSinceAsync takes none, and
    /// the same holds for Customer and Location.
    /// </summary>
    Task<List<Carrier>> Carrier_GetAllAsync(CarrierFilter? carrierFilter = null, string[]? includes = null, bool includeDeleted = false);
    /// <summary>
    /// dateTime is a plain DateTime, while the local GetLastUpdatedAt methods return DateTime?, so
    /// a caller holding null cannot pass it straight through to any GetUpdatedSinceAsync here.
    /// </summary>
    Task<List<Carrier>> Carrier_GetUpdatedSinceAsync(DateTime dateTime, string[]? includes = null, bool includeDeleted = false);
    /// <summary>
    /// Returns one Company rather than a list.
    /// </summary>
    Task<Company> Company_GetAsync();
    Task<List<Customer>> Customer_GetAllAsync(CustomerFilter? customerFilter = null, string[]? includes = null, bool includeDeleted = false);
    Task<List<Customer>> Customer_GetUpdatedSinceAsync(DateTime dateTime, string[]? includes = null, bool includeDeleted = false);
    Task<List<Driver>> Driver_GetAllAsync(string[]? includes = null, bool includeDeleted = false);
    Task<List<Driver>> Driver_GetUpdatedSinceAsync(DateTime dateTime, string[]? includes = null, bool includeDeleted = false);
    /// <summary>
    /// EggGrade and EggSize have only a full read here, with no GetUpdatedSinceAsync.
    /// </summary>
    Task<List<EggGrade>> EggGrade_GetAllAsync(string[]? includes = null, bool includeDeleted = false);
    Task<List<EggProductionSystem>> EggProductionSystem_GetAllAsync(string[]? includes = null, bool includeDeleted = false);
    Task<List<EggProductionSystem>> EggProductionSystem_GetUpdatedSinceAsync(DateTime dateTime, string[]? includes = null, bool includeDeleted = false);
    Task<List<EggSize>> EggSize_GetAllAsync(string[]? includes = null, bool includeDeleted = false);
    Task<List<Employee>> Employee_GetAllAsync(string[]? includes = null, bool includeDeleted = false);
    Task<List<Employee>> Employee_GetUpdatedSinceAsync(DateTime dateTime, string[]? includes = null, bool includeDeleted = false);
    /// <summary>
    /// The filter is required here, unlike the optional filters of the Carrier, Customer and
    /// Location reads.
    /// </summary>
    Task<List<HandlingUnit>> HandlingUnit_GetAllAsync(HandlingUnitFilter filter);
    /// <summary>
    /// The hub's only last-update query, and it takes the same filter type as the handling-unit
    /// reads.
    /// </summary>
    Task<DateTime?> HandlingUnit_GetLastUpdatedAtAsync(HandlingUnitFilter filter);
    Task<List<HandlingUnit>> HandlingUnit_GetUpdatedSinceAsync(DateTime dateTime, HandlingUnitFilter filter);
    /// <summary>
    /// Returns a bare Task, so nothing about the synced units comes back, unlike the local
    /// SyncManyAsync, which returns a list.
    /// </summary>
    Task HandlingUnit_SyncManyAsync(List<HandlingUnit> handlingUnits);
    Task<List<HandlingUnitType>> HandlingUnitType_GetAllAsync(string[]? includes = null, bool includeDeleted = false);
    Task<List<HandlingUnitType>> HandlingUnitType_GetUpdatedSinceAsync(DateTime dateTime, string[]? includes = null, bool includeDeleted = false);
    Task<List<Location>> Location_GetAllAsync(LocationFilter? locationFilter = null, string[]? includes = null, bool includeDeleted = false);
    Task<List<Location>> Location_GetUpdatedSinceAsync(DateTime dateTime, string[]? includes = null, bool includeDeleted = false);
    Task<List<LocationType>> LocationType_GetAllAsync(string[]? includes = null, bool includeDeleted = false);
    Task<List<LocationType>> LocationType_GetUpdatedSinceAsync(DateTime dateTime, string[]? includes = null, bool includeDeleted = false);
    /// <summary>
    /// Lots have a full read and a push here, but no incremental read.
    /// </summary>
    Task<List<Lot>> Lot_GetAllAsync();
    Task Lot_SyncManyAsync(List<Lot> lots);
    Task<List<LotType>> LotType_GetAllAsync(string[]? includes = null, bool includeDeleted = false);
    Task<List<LotType>> LotType_GetUpdatedSinceAsync(DateTime dateTime, string[]? includes = null, bool includeDeleted = false);
    /// <summary>
    /// includes and includeDeleted have no defaults here or on PackSpecLevel, so every caller must
    /// pass both, and includes is non-nullable.
    /// </summary>
    Task<List<PackSpec>> PackSpec_GetAllAsync(string[] includes, bool includeDeleted);
    Task<List<PackSpecLevel>> PackSpecLevel_GetAllAsync(string[] includes, bool includeDeleted);
    Task<List<PackSpecMaterial>> PackSpecMaterial_GetAllAsync();
    Task<List<PackSpecProduct>> PackSpecProduct_GetAllAsync();
    Task<List<Product>> Product_GetAllAsync();
    Task<List<Product>> Product_GetUpdatedSinceAsync(DateTime dateTime);
    /// <summary>
    /// filter and includes are nullable but have no defaults, so both must be passed, with null
    /// allowed.
    /// </summary>
    Task<List<ProductHandlingUnitTypeMapping>> ProductHandlingUnitTypeMapping_GetAllAsync(ProductHandlingUnitTypeMappingFilter? filter, string[]? includes, bool includeDeleted = false);
    /// <summary>
    /// includeData defaults to false on both report-file reads.
    /// </summary>
    Task<List<ReportFile>> ReportFile_GetAllAsync(bool includeData = false);
    Task<List<ReportFile>> ReportFile_GetUpdatedSinceAsync(DateTime dateTime, bool includeData = false);
    Task<List<Series>> Series_GetAllAsync(string[]? includes = null, bool includeDeleted = false);
    Task<List<Series>> Series_GetUpdatedSinceAsync(DateTime dateTime, string[]? includes = null, bool includeDeleted = false);
    Task<List<Supplier>> Supplier_GetAllAsync();
    Task<List<Supplier>> Supplier_GetUpdatedSinceAsync(DateTime dateTime);
    Task<List<Terminal>> Terminal_GetAllAsync();
    /// <summary>
    /// Sends one Terminal and returns no data.
    /// </summary>
    Task Terminal_UpdateAsync(Terminal terminal);
    Task<List<TerminalTemplate>> TerminalTemplate_GetAllAsync();
    Task<List<TerminalTemplateScreen>> TerminalTemplateScreen_GetAllAsync();
    Task<List<UOM>> UOM_GetAllAsync(string[]? includes = null, bool includeDeleted = false);
    Task<List<UOM>> UOM_GetUpdatedSinceAsync(DateTime dateTime, string[]? includes = null, bool includeDeleted = false);
    Task<List<UOMCategory>> UOMCategory_GetAllAsync(string[]? includes = null, bool includeDeleted = false);
    /// <summary>
    /// Unlike UOMCategory_GetAllAsync, includes and includeDeleted have no defaults here.
    /// </summary>
    Task<List<UOMCategory>> UOMCategory_GetUpdatedSinceAsync(DateTime dateTime, string[]? includes, bool includeDeleted);
    Task<List<User>> User_GetAllAsync();
    Task<List<User>> User_GetUpdatedSinceAsync(DateTime dateTime);
    Task<List<Vehicle>> Vehicle_GetAllAsync(string[]? includes = null, bool includeDeleted = false);
    Task<List<Vehicle>> Vehicle_GetUpdatedSinceAsync(DateTime dateTime, string[]? includes = null, bool includeDeleted = false);
}
