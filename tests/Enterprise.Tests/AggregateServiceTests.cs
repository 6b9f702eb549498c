/*
 * Tests for the aggregate services that the test host provides: users and login, customers,
 * suppliers, carriers, locations, terminals, graders, drivers, pack specs, products, lots,
 * handling units, sequence counters and trade lots. Each test resolves a service from its own
 * TestHost, seeds foreign-key targets through the generic repository, saves a parent with child
 * lists, and then checks the lookups, filters and paging. To test child syncing, Reshape rewrites
 * a saved child list and records a deferred table check. AssertLeft runs those checks, so the
 * parent must be saved between the two calls.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.JsonWebTokens;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DB.Interfaces;
using Shared.DB.Services;
using Shared.Interfaces;

namespace Enterprise.Tests;

/// <summary>
/// xUnit builds a fresh instance per test method, so the host, its data and the recorded checks are
/// never shared across tests.
/// </summary>
public class AggregateServiceTests : IDisposable
{
    /// <summary>
    /// The single store that every helper and service in one test reads and writes.
    /// </summary>
    private readonly TestHost _host = new();

    /// <summary>
    /// Called by xUnit after each test, so each test's host is released before the next test
    /// starts.
    /// </summary>
    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Every service and repository below comes through this, so all of them share the one host.
    /// </summary>
    private T Get<T>() where T : notnull => _host.Get<T>();

    /// <summary>
    /// Saves straight through the generic repository, skipping the aggregate services. It returns
    /// the saved entity, whose Id the tests then use as a foreign key.
    /// </summary>
    private Task<T> Add<T>(T entity) where T : BaseDbEntity => Get<IBaseEntityRepository<T>>().AddAsync(entity);

    /// <summary>
    /// Saves a default-constructed entity only to get a real key for another entity to reference.
    /// </summary>
    private async Task<Guid?> NewId<T>() where T : BaseDbEntity, new() => (await Add(new T())).Id;

    /// <summary>
    /// Returns the keys of count new rows of T, in creation order.
    /// </summary>
    private async Task<Guid?[]> Ids<T>(int count) where T : BaseDbEntity, new()
    {
        var ids = new Guid?[count];
        // Each save is awaited before the next one starts, so ids[i] is the i-th row made.
        for (var i = 0; i < count; i++) ids[i] = await NewId<T>();
        return ids;
    }

    /// <summary>
    /// Passes only if found holds exactly one item and that item has the expected Id. The
    /// null-forgiving operator means a null expected fails with a NullReferenceException instead of
    /// an assertion.
    /// </summary>
    private static void One<T>(BaseDbEntity? expected, IEnumerable<T> found) where T : BaseDbEntity => Assert.Equal(expected!.Id, Assert.Single(found).Id);

    /// <summary>
    /// Compares Ids only, so entities loaded with different includes still count as the same row.
    /// </summary>
    private static void Same(BaseDbEntity? expected, BaseDbEntity? actual) => Assert.Equal(expected!.Id, actual!.Id);

    /// <summary>
    /// Calls make twice and returns both results, giving two separate instances. Tests use these
    /// for children that are alike, either allowed duplicates or duplicates that must be refused.
    /// </summary>
    private static List<T> Two<T>(Func<T> make) => [make(), make()];

    /// <summary>
    /// Deferred table checks that Reshape adds and AssertLeft runs, in the order they were added.
    /// </summary>
    private readonly List<Func<Task>> _reshaped = [];

    /// <summary>The children to save again: the first removed, the second changed, a new one added.</summary>
    private List<T> Reshape<T>(List<T> children, Action<T> change, T added) where T : BaseDbEntity
    {
        // Changes the second child in place. The first child is left out of the returned list, so
        // the next save must delete its row.
        change(children[1]);
        // The new child comes last. Until it is saved it has no Id, which is one reason the check
        // below waits until it runs.
        List<T> kept = [children[1], added];
        // Compares the whole table of T with kept, field by field, ordering both sides by Id. Any
        // row of T from another parent would therefore fail the check, which is why the other
        // parents in these tests have no children. A nested Reshape runs inside the outer one's
        // change call, so its check is added first.
        _reshaped.Add(async () => Assert.Equivalent(kept.OrderBy(e => e.Id), (await Get<IBaseEntityRepository<T>>().GetAllAsync()).OrderBy(e => e.Id), strict: true));
        return kept;
    }

    /// <summary>Exactly the reshaped children, as given, are their tables' rows left (deleted ones aside).</summary>
    private async Task AssertLeft()
    {
        // Awaited one at a time; the first failing check stops the rest.
        foreach (var check in _reshaped) await check();
    }

    [Fact]
    public async Task Users_AreFoundAndLogInOnlyWithAMatch()
    {
        var users = Get<IUserService>();
        // This user has only a PIN, so any password login for it must fail.
        var bob = (await users.SaveAsync(new User { Username = "bob", PinCode = "5678" }))!;
        // The password is stored as a BCrypt hash with work factor 4, which keeps hashing fast in
        // the test.
        var ann = (await users.SaveAsync(new User { Username = "ann", Password = BCrypt.Net.BCrypt.HashPassword("secret", 4), PinCode = "1234" }))!;
        Same(ann, await users.FindByUsernameAsync("ann"));
        Same(ann, await users.FindByPinCodeAsync("1234"));
        // The second argument is a user whose own PIN is ignored. With that user's id the call
        // returns false; with the other user's id the PIN counts as taken.
        Assert.False(await users.PinCodeExistsAsync("1234", ann.Id));
        Assert.True(await users.PinCodeExistsAsync("1234", bob.Id));

        var auth = Get<IAuthService>();
        // Login returns a nullable value holding the token and the user, or null on any failure.
        var login = (await auth.Login("ann", "secret"))!.Value;
        var token = new JsonWebToken(login.Token);
        // The token subject is the username and the token is signed with HS256.
        Assert.Equal((ann.Id, "ann", "HS256"), (login.User.Id, token.Subject, token.Alg));
        // The expiry must fall between now and one day from now.
        Assert.InRange(token.ValidTo, DateTime.UtcNow, DateTime.UtcNow.AddDays(1));
        Assert.Equal("bob", new JsonWebToken((await auth.LoginWithPinCode("5678"))!.Value.Token).Subject);
        // Failing cases: empty name, whitespace-only password, unknown user, wrong password, and
        // the PIN-only user who has no password hash.
        foreach (var (name, password) in new[] { ("", "secret"), ("ann", " "), ("eve", "secret"), ("ann", "wrong"), ("bob", "x") })
        {
            Assert.Null(await auth.Login(name, password));
        }
        // Empty and unused PINs both yield null instead of throwing.
        Assert.Null(await auth.LoginWithPinCode(""));
        Assert.Null(await auth.LoginWithPinCode("0000"));
    }

    [Fact]
    public async Task Customer_SavesWithItsAddressesInOneTransaction()
    {
        var svc = Get<ICustomerService>();
        // A country row for an address to reference by its navigation.
        var pt = await Add(new Country());
        var addresses = Two(() => new CustomerAddress());
        // A second customer with no addresses, so the address table check sees only C1's children,
        // while the count and search checks have a row to leave out.
        await svc.SaveAsync(new Customer { Code = "C3" });
        var customer = (await svc.SaveAsync(new Customer { Code = "C1", VatNumber = "V1", Name = "Ann", CustomerAddresses = addresses }))!;
        // Removes the first address, gives the second a country key, and adds one that uses the
        // country navigation.
        customer.CustomerAddresses = Reshape(addresses, a => a.CountryId = pt.Id, new CustomerAddress { Country = pt });
        await svc.SaveAsync(customer);
        await AssertLeft();

        // An address that points at a country key no row has makes the save fail. The next line
        // shows that the customer was not kept either, so parent and children are written together
        // or not at all.
        await Assert.ThrowsAnyAsync<Exception>(() => svc.SaveAsync(new Customer { Code = "C2", CustomerAddresses = [new() { CountryId = Guid.NewGuid() }] }));
        Assert.Null(await svc.FindByCodeAsync("C2"));
        Same(customer, await svc.FindByCodeAsync("C1"));
        Same(customer, await svc.FindByVatNumberAsync("V1"));
        // Two customers: C1 and C3.
        Assert.Equal(2, (await svc.GetAllAsync(new CustomerFilter())).Count);
        // The search text matches only C1's name.
        One(customer, (await svc.GetPaginatedAsync(1, 10, "Ann", new CustomerFilter())).Items);
        // An include name that is not a navigation makes paging throw.
        await Assert.ThrowsAnyAsync<Exception>(() => svc.GetPaginatedAsync(1, 10, includes: ["Nope"]));
    }

    [Fact]
    public async Task Supplier_SavesWithLayingHousesAndProductTypesRefusingDuplicates()
    {
        var svc = Get<ISupplierService>();
        var pt = await Add(new Country());
        // Three product types: the reshape below drops the first, moves one to the third, and
        // re-adds the first.
        var types = await Ids<ProductType>(3);
        await svc.SaveAsync(new Supplier { Code = "S4" });
        List<SupplierLayingHouse> houses = [new() { EggProducerCode = "A" }, new() { EggProducerCode = "B" }];
        List<SupplierProductType> productTypes = [new() { ProductTypeId = types[0] }, new() { ProductTypeId = types[1] }];
        // The country is given as a navigation; the assertion after this shows that it was stored
        // as CountryId.
        var supplier = (await svc.SaveAsync(new Supplier { Code = "S1", Name = "Farm", Country = pt, SupplierLayingHouses = houses, SupplierProductTypes = productTypes }))!;
        Assert.Equal(pt.Id, supplier.CountryId);
        // Drops house A and re-adds A as a new child. Duplicate codes are checked against the new
        // list, so reusing a removed code is allowed.
        supplier.SupplierLayingHouses = Reshape(houses, h => h.EggProducerCode = "B2", new SupplierLayingHouse { EggProducerCode = "A" });
        supplier.SupplierProductTypes = Reshape(productTypes, p => p.ProductTypeId = types[2], new SupplierProductType { ProductTypeId = types[0] });
        await svc.SaveAsync(supplier);
        await AssertLeft();

        // Two laying houses with the same producer code in one save throw
        // InvalidOperationException. The next line does the same with two links to one product
        // type.
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.SaveAsync(new Supplier { SupplierLayingHouses = Two(() => new SupplierLayingHouse { EggProducerCode = "X" }) }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.SaveAsync(new Supplier { SupplierProductTypes = Two(() => new SupplierProductType { ProductTypeId = types[0] }) }));
        Same(supplier, await svc.FindByCodeAsync("S1"));
        Assert.Equal(2, (await svc.GetAllAsync(new SupplierFilter())).Count);
        // The search text matches only S1's name, not S4.
        One(supplier, (await svc.GetPaginatedAsync(1, 10, "Farm", new SupplierFilter())).Items);
    }

    [Fact]
    public async Task Carrier_SavesItsCountriesAsIds()
    {
        var svc = Get<ICarrierService>();
        var pt = await Add(new Country());
        var es = await Add(new Country());
        await svc.SaveAsync(new Carrier { Code = "K2" });
        // Two separate country navigations. The lookup below shows each one stored in its own key
        // column.
        var carrier = (await svc.SaveAsync(new Carrier { Code = "K1", VatNumber = "V1", Name = "Truck", Country = pt, AddressCountry = es }))!;
        var found = (await svc.FindByCodeAsync("K1"))!;
        Assert.Equal((pt.Id, es.Id), (found.CountryId, found.AddressCountryId));
        Same(carrier, await svc.FindByVatNumberAsync("V1"));
        Assert.Equal(2, (await svc.GetAllAsync(new CarrierFilter())).Count);
        One(carrier, (await svc.GetPaginatedAsync(1, 10, "Truck", new CarrierFilter())).Items);
        await Assert.ThrowsAnyAsync<Exception>(() => svc.GetPaginatedAsync(1, 10, includes: ["Nope"]));
    }

    [Fact]
    public async Task Location_NeedsACountryAtTheRootAndAParentBelow()
    {
        var svc = Get<ILocationService>();
        var root = await Add(new LocationType { IsRoot = true });
        var leaf = await Add(new LocationType());
        var country = await Add(new Country());
        // A location whose type is marked as root must have a country.
        var top = await svc.SaveAsync(new Location { Code = "L1", Type = root, Country = country });
        // A location of a non-root type must have a parent; the parent is given as a navigation.
        var child = await svc.SaveAsync(new Location { Code = "L2", TypeId = leaf.Id, Parent = top, HasStock = true });
        Assert.Equal((root.Id, country.Id, top.Id), (top.TypeId, top.CountryId, child.ParentId));
        // Root type without a country: ArgumentNullException.
        await Assert.ThrowsAsync<ArgumentNullException>(() => svc.SaveAsync(new Location { TypeId = root.Id }));
        // Non-root type without a parent throws even though a country is given.
        await Assert.ThrowsAsync<ArgumentNullException>(() => svc.SaveAsync(new Location { TypeId = leaf.Id, CountryId = country.Id }));
        // A type key that no row has gives ArgumentException instead.
        await Assert.ThrowsAsync<ArgumentException>(() => svc.SaveAsync(new Location { TypeId = Guid.NewGuid() }));

        One(child, await svc.GetAllAsync(new LocationFilter { ParentId = top.Id }));
        var filtered = await svc.GetPaginatedAsync(1, 10, filter: new LocationFilter { ParentId = top.Id });
        Assert.Equal(1, filtered.TotalItems);
        One(child, filtered.Items);
        // Only the top location has HasStock false.
        One(top, await svc.GetAllAsync(new LocationFilter { HasStock = false }));
        // With two locations and one per page, page -1 comes back as page 2, which holds the
        // child.
        var page = await svc.GetPaginatedAsync(-1, 1);
        Assert.Equal(2, page.CurrentPage);
        One(child, page.Items);
    }

    [Fact]
    public async Task Terminal_SavesItsLinksAsIdsAndSyncsItsPrinters()
    {
        var svc = Get<ITerminalService>();
        var type = await Add(new TerminalType { Code = "BARN" });
        var series = await Add(new Series());
        var location = await Add(new Location());
        var template = await Add(new TerminalTemplate());
        var grader = await Add(new EggGrader());
        // Another terminal with its own type, so the type-code lookup and the printer sync have
        // something to leave out.
        var other = await svc.SaveAsync(new Terminal { Code = "T3", TerminalTypeId = await NewId<TerminalType>() });
        var terminal = await svc.SaveAsync(new Terminal
        {
            Code = "T1", TerminalType = type, Series = series, Location = location, ComponentLocation = location,
            FinishedProductLocation = location, TerminalTemplate = template, EggGrader = grader
        });
        // Every navigation is turned into its key. The one location fills three separate location
        // columns.
        Assert.Equal([type.Id, series.Id, location.Id, location.Id, location.Id, template.Id, grader.Id],
            [terminal.TerminalTypeId, terminal.SeriesId, terminal.LocationId, terminal.ComponentLocationId, terminal.FinishedProductLocationId, terminal.TerminalTemplateId, terminal.EggGraderId]);
        // A terminal without a terminal type throws ArgumentNullException.
        await Assert.ThrowsAsync<ArgumentNullException>(() => svc.SaveAsync(new Terminal { Code = "T2" }));
        Same(terminal, await svc.FindByCodeAsync("T1"));
        One(terminal, await svc.GetByTerminalTypeCodeAsync("BARN"));

        var printers = Get<ITerminalPrinterService>();
        // Printers are synced per terminal. After A and B for T1 and Z for T3, there are three
        // printers in all.
        await printers.SyncAllAsync(terminal.Id!.Value, ["A", "B"]);
        await printers.SyncAllAsync(other.Id!.Value, ["Z"]);
        Assert.Equal(3, (await printers.GetAllAsync()).Count);
        // Syncing T1 to B and C returns exactly those names, so A is no longer in T1's result.
        Assert.Equal(["B", "C"], (await printers.SyncAllAsync(terminal.Id.Value, ["B", "C"])).Select(p => p.Name).Order());
    }

    [Theory, InlineData(false), InlineData(true)]
    public async Task TerminalTemplate_SavesWithItsScreens(bool plainService)
    {
        // Runs the same checks on a TerminalTemplateService built directly and on whatever the
        // container registers for the interface.
        ITerminalTemplateService svc = plainService
            ? ActivatorUtilities.CreateInstance<TerminalTemplateService>(Get<IServiceProvider>())
            : Get<ITerminalTemplateService>();
        var screen = await Add(new TerminalScreen());
        var ids = await Ids<TerminalScreen>(2);
        // Both screens point at the same screen key, so this child list accepts duplicates.
        var screens = Two(() => new TerminalTemplateScreen { TerminalScreenId = ids[0] });
        var template = (await svc.SaveAsync(new TerminalTemplate { TerminalTemplateScreens = screens }))!;
        // The added screen is linked by navigation, not by key.
        template.TerminalTemplateScreens = Reshape(screens, s => s.TerminalScreenId = ids[1], new TerminalTemplateScreen { TerminalScreen = screen });
        await svc.SaveAsync(template);
        await AssertLeft();
    }

    [Fact]
    public async Task EggGrader_SavesWithHousesEquipmentAndProductMappingsRefusingDuplicates()
    {
        var svc = Get<IEggGraderService>();
        var locations = await Ids<Location>(3);
        var products = await Ids<Product>(3);
        var type = await Add(new EggGraderType());
        // A second grader with no children, so the child table checks see only G1's rows.
        await NewId<EggGrader>();
        // Locations are given as stub objects carrying only an Id. The save must take LocationId
        // from them.
        List<EggGraderLayingHouse> houses = [new() { Location = new() { Id = locations[0] } }, new() { Location = new() { Id = locations[1] } }];
        List<EggGraderEquipmentConsumable> consumables = [new() { ProductId = products[0] }, new() { ProductId = products[1] }];
        List<EggGraderEquipment> equipment = [new(), new() { EggGraderEquipmentConsumables = consumables }];
        List<EggGraderProductMapping> mappings = [new() { Product = new() { Id = products[0] } }, new() { Product = new() { Id = products[1] } }];
        var grader = await svc.SaveAsync(new EggGrader { Code = "G1", EggGraderType = type, LayingHouses = houses, EggGraderEquipments = equipment, EggGraderProductMappings = mappings });
        Assert.Equal(type.Id, grader.EggGraderTypeId);

        grader.LayingHouses = Reshape(houses, h => h.LocationId = locations[2], new EggGraderLayingHouse { LocationId = locations[0] });
        // Only the second equipment is kept. It gets a reshaped consumable list, so consumables
        // are synced one level below the grader.
        grader.EggGraderEquipments = Reshape(equipment, e => e.EggGraderEquipmentConsumables =
            Reshape(consumables, c => c.ProductId = products[2], new EggGraderEquipmentConsumable { ProductId = products[0] }), new EggGraderEquipment());
        grader.EggGraderProductMappings = Reshape(mappings, m => m.ProductId = products[2], new EggGraderProductMapping { ProductId = products[0] });
        await svc.SaveAsync(grader);
        await AssertLeft();

        // Two laying houses at one location throw InvalidOperationException, and so do two
        // mappings to one product on the next line.
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.SaveAsync(new EggGrader { LayingHouses = Two(() => new EggGraderLayingHouse { LocationId = locations[0] }) }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.SaveAsync(new EggGrader { EggGraderProductMappings = Two(() => new EggGraderProductMapping { ProductId = products[0] }) }));
        // G1 plus the grader created earlier by NewId.
        Assert.Equal(2, (await svc.GetAllAsync()).Count);
        Same(grader, await svc.FindByCodeAsync("G1"));

        var graderProducts = Get<IEggGraderProductService>();
        // A grader product with no grader, which the lookup below must leave out.
        await graderProducts.SaveAsync(new EggGraderProduct());
        One(await graderProducts.SaveAsync(new EggGraderProduct { EggGraderId = grader.Id }), await graderProducts.GetByEggGraderIdAsync(grader.Id!.Value));
    }

    [Fact]
    public async Task Driver_SavesWithEmployeeAndVehicle()
    {
        var svc = Get<IDriverService>();
        var employee = await Add(new Employee());
        var vehicle = await Add(new Vehicle());
        // A driver without links, so the code lookup has another row to skip.
        await svc.SaveAsync(new Driver { Code = "D2" });
        await svc.SaveAsync(new Driver { Code = "D1", Employee = employee, Vehicle = vehicle });
        var found = (await svc.FindByCodeAsync("D1"))!;
        Assert.Equal((employee.Id, vehicle.Id), (found.EmployeeId, found.VehicleId));
    }

    [Fact]
    public async Task PackSpec_SavesWithOperationTypesLevelsMaterialsAndProducts()
    {
        var svc = Get<IPackSpecService>();
        var huType = await Add(new HandlingUnitType());
        var products = await Ids<Product>(3);
        // A second pack spec with no children, so the child tables hold only P1's rows.
        await svc.SaveAsync(new PackSpec { Code = "P2" });
        var operations = Two(() => new PackSpecOperationType());
        List<PackSpecMaterial> materials = [new() { ProductId = products[0] }, new() { ProductId = products[1] }];
        List<PackSpecLevel> levels = [new() { LevelNumber = 1 }, new() { LevelNumber = 2, PackSpecMaterials = materials }];
        List<PackSpecProduct> specProducts = [new() { ProductId = products[0] }, new() { ProductId = products[1] }];
        var spec = await svc.SaveAsync(new PackSpec
        {
            Code = "P1", HandlingUnitType = huType, PackSpecOperationTypes = operations, PackSpecLevels = levels, PackSpecProducts = specProducts
        });
        Assert.Equal(huType.Id, spec.HandlingUnitTypeId);

        // The change does nothing, so the check tests only the removal of one operation type and
        // the addition of another.
        spec.PackSpecOperationTypes = Reshape(operations, _ => { }, new PackSpecOperationType());
        // The kept level becomes level 3 and gets a reshaped material list; the new level is level
        // 4.
        spec.PackSpecLevels = Reshape(levels, l => (l.LevelNumber, l.PackSpecMaterials) = 
            (3, Reshape(materials, m => m.Quantity = 7, new PackSpecMaterial { ProductId = products[2] })), new PackSpecLevel { LevelNumber = 4 });
        spec.PackSpecProducts = Reshape(specProducts, p => p.ProductId = products[2], new PackSpecProduct { ProductId = products[0] });
        await svc.SaveAsync(spec);
        await AssertLeft();
        Same(spec, await svc.FindByCodeAsync("P1"));
    }

    [Fact]
    public async Task Product_SavesWithItsChildListsAndIsFound()
    {
        var svc = Get<IProductService>();
        // Keys for the references the product and its children need. The part product is
        // referenced by BOM and packaging lines.
        Guid? status = await NewId<ActivityStatus>(), type = await NewId<ProductType>(), uom = await NewId<UOM>(), uom2 = await NewId<UOM>(), part = await NewId<Product>();
        Guid? hu = await NewId<HandlingUnitType>(), spec = await NewId<PackSpec>(), system = await NewId<EggProductionSystem>(), grade = await NewId<EggGrade>();
        var suppliers = await Ids<Supplier>(2);
        var sizes = await Ids<EggSize>(3);
        // Suppliers are given as Id-only stubs. Only the second one has a reference and a GTIN,
        // which the lookups use later.
        List<ProductSupplier> productSuppliers = [new() { Supplier = new() { Id = suppliers[0] } }, new() { Supplier = new() { Id = suppliers[1] }, SupplierReference = "R1", SupplierGTIN = "G1" }];
        // Two links to the same unit are accepted here.
        List<ProductUom> uoms = Two(() => new ProductUom { UOMId = uom });
        List<BOMLine> lines = Two(() => new BOMLine { UOMId = uom, ProductId = part });
        List<BOM> boms = [new() { ActivityStatusId = status }, new() { ActivityStatusId = status, Lines = lines }];
        // The two mappings differ only in quantity. The refusing test shows that equal type, unit
        // and quantity count as a duplicate.
        List<ProductHandlingUnitTypeMapping> huMappings = [new() { HandlingUnitTypeId = hu, UOMId = uom, Quantity = 1 }, new() { HandlingUnitTypeId = hu, UOMId = uom, Quantity = 2 }];
        List<ProductEggSizeMapping> sizeMappings = [new() { EggSize = new() { Id = sizes[0] } }, new() { EggSize = new() { Id = sizes[1] } }];
        List<ProductPackagingLine> packLines = Two(() => new ProductPackagingLine { ProductId = part, UOMId = uom });
        List<ProductPackaging> packagings = [new() { GTIN = "P0" }, new() { GTIN = "P1", ProductPackagingLines = packLines }];
        List<PackSpecProduct> specProducts = Two(() => new PackSpecProduct { PackSpecId = spec });
        var product = await svc.SaveAsync(new Product
        {
            Name = "Eggs", Reference = "REF", Barcode = "BAR", ActivityStatusId = status, ProductTypeId = type, UOMId = uom,
            EggProductionSystemId = system, EggGradeId = grade, ProductSuppliers = productSuppliers, ProductUoms = uoms, BOMs = boms,
            ProductHandlingUnitTypeMappings = huMappings, ProductEggSizeMappings = sizeMappings, ProductPackagings = packagings, PackSpecProducts = specProducts
        });

        // The size mappings were stored with EggSizeId taken from the stubs: the first two sizes.
        Assert.Equal(sizes[..2].Order(), (await Get<IBaseEntityRepository<ProductEggSizeMapping>>().GetAllAsync()).Select(m => m.EggSizeId).Order());
        // Paging one per page with the grade filter gives one item and one page, because the part
        // product has no grade.
        var page = await svc.GetPaginatedAsync(1, 1, null, new ProductFilter { EggGradeId = grade });
        Assert.Equal((1, 1), (page.TotalItems, page.TotalPages));
        // The include list here goes to includeProperties; an unknown name throws.
        await Assert.ThrowsAnyAsync<Exception>(() => svc.GetPaginatedAsync(1, 1, includeProperties: ["Nope"]));

        // The second supplier link's reference becomes R2, and a new link to the first supplier
        // has neither a reference nor a GTIN.
        product.ProductSuppliers = Reshape(productSuppliers, s => s.SupplierReference = "R2", new ProductSupplier { SupplierId = suppliers[0] });
        product.ProductUoms = Reshape(uoms, u => u.UOMId = uom2, new ProductUom { UOMId = uom });
        // The kept BOM gets a fresh-egg quantity and a reshaped line list, so lines are synced
        // inside BOMs.
        product.BOMs = Reshape(boms, b => (b.FreshEggQuantity, b.Lines) = 
            (5, Reshape(lines, l => l.ProductQuantity = 2, new BOMLine { UOMId = uom, ProductId = part })), new BOM { ActivityStatusId = status });
        product.ProductHandlingUnitTypeMappings = Reshape(huMappings, m => m.Quantity = 3, new ProductHandlingUnitTypeMapping { HandlingUnitTypeId = hu, UOMId = uom, Quantity = 1 });
        product.ProductEggSizeMappings = Reshape(sizeMappings, m => m.EggSizeId = sizes[2], new ProductEggSizeMapping { EggSizeId = sizes[0] });
        // The kept packaging's GTIN becomes P2 and its lines are reshaped; a new packaging P3 is
        // added.
        product.ProductPackagings = Reshape(packagings, p => (p.GTIN, p.ProductPackagingLines) = 
            ("P2", Reshape(packLines, l => l.Quantity = 4, new ProductPackagingLine { ProductId = part, UOMId = uom })), new ProductPackaging { GTIN = "P3" });
        product.PackSpecProducts = Reshape(specProducts, p => p.QuantityUOMId = uom, new PackSpecProduct { PackSpecId = spec });
        await svc.SaveAsync(product);
        await AssertLeft();

        // After the reshape, every lookup finds the product: by reference, by barcode, by supplier
        // reference R2, by the unchanged supplier GTIN G1, by packaging GTIN P2, by type, and by
        // search.
        Assert.All(new[]
        {
            await svc.FindByReferenceAsync("REF"), await svc.FindByBarcodeAsync("BAR"), await svc.FindBySupplierReferenceAsync(suppliers[1]!.Value, "R2"),
            await svc.FindBySupplierGTINAsync(suppliers[1]!.Value, "G1"), await svc.FindByPackagingGTINAsync("P2"), Assert.Single(await svc.GetOfTypeAsync(type!.Value)),
            Assert.Single((await svc.GetPaginatedAsync(1, 10, "Eggs", new ProductFilter { EggGradeId = grade })).Items)
        }, p => Same(product, p));
        // P0 belonged to the removed packaging, so it no longer finds the product.
        Assert.Null(await svc.FindByPackagingGTINAsync("P0"));
        // The second lookup runs only if the first returns null, so both must be null for the
        // first supplier.
        Assert.Null(await svc.FindBySupplierReferenceAsync(suppliers[0]!.Value, "R2") ?? await svc.FindBySupplierGTINAsync(suppliers[0]!.Value, "G1"));
        // Each filter alone matches only the product, because the part product has none of these
        // keys set.
        foreach (var filter in new ProductFilter[] { new() { ActivityStatusId = status }, new() { ProductTypeIds = [type.Value] }, new() { EggProductionSystemId = system },
            new() { EggGradeId = grade } })
        {
            One(product, await svc.GetAllAsync(filter));
        }
    }

    [Fact]
    public async Task Product_RefusesMissingKeysAndDuplicatesSavingNothing()
    {
        var svc = Get<IProductService>();
        Guid? status = await NewId<ActivityStatus>(), type = await NewId<ProductType>(), uom = await NewId<UOM>();
        Guid? hu = await NewId<HandlingUnitType>(), supplier = await NewId<Supplier>(), part = await NewId<Product>();
        // Builds a product with the three required keys, then lets one case clear a key or add a
        // faulty child.
        Product With(Action<Product> set)
        {
            var product = new Product { ActivityStatusId = status, ProductTypeId = type, UOMId = uom };
            set(product);
            return product;
        }
        // Each entry lacks one required key: the product's status, type or unit, or a BOM's
        // status, a BOM line's unit or product, a handling-unit mapping's type or unit, a
        // packaging line's product or unit, or a pack-spec link's spec.
        Product[] missing =
        [
            With(p => p.ActivityStatusId = null), With(p => p.ProductTypeId = null), With(p => p.UOMId = null), With(p => p.BOMs = [new()]),
            With(p => p.BOMs = [new() { ActivityStatusId = status, Lines = [new() { ProductId = part }] }]),
            With(p => p.BOMs = [new() { ActivityStatusId = status, Lines = [new() { UOMId = uom }] }]),
            With(p => p.ProductHandlingUnitTypeMappings = [new() { UOMId = uom }]),
            With(p => p.ProductHandlingUnitTypeMappings = [new() { HandlingUnitTypeId = hu }]),
            With(p => p.ProductPackagings = [new() { ProductPackagingLines = [new() { UOMId = uom }] }]),
            With(p => p.ProductPackagings = [new() { ProductPackagingLines = [new() { ProductId = part }] }]),
            With(p => p.PackSpecProducts = [new()])
        ];
        foreach (var product in missing)
        {
            // Every missing key is refused with ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => svc.SaveAsync(product));
        }
        // A duplicate supplier link, and on the next line two mappings with the same type, unit
        // and quantity, throw InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.SaveAsync(With(p => p.ProductSuppliers = Two(() => new ProductSupplier { SupplierId = supplier }))));
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.SaveAsync(With(p => p.ProductHandlingUnitTypeMappings =
            Two(() => new ProductHandlingUnitTypeMapping { HandlingUnitTypeId = hu, UOMId = uom, Quantity = 6 }))));
        // The part product is the only product left, so none of the refused saves wrote a row.
        Assert.Equal(part, Assert.Single(await svc.GetAllAsync(new ProductFilter())).Id);
    }

    [Fact]
    public async Task Lot_SavesThroughItsValidatorAndIsListedByFilter()
    {
        var svc = Get<ILotService>();
        var type = await Add(new LotType());
        Guid? product = await NewId<Product>(), location = await NewId<Location>(), series = await NewId<Series>();
        var day = new DateTime(2026, 1, 2);
        // The lot type is given as a navigation and stored as LotTypeId, as the assertion after
        // this shows.
        var lot = await svc.SaveAsync(new Lot
        {
            Code = "L1", LotType = type, ProductId = product, PackingCenterLocationId = location, SeriesId = series, ProductionDate = day, SequenceNumber = 5
        });
        Assert.Equal(type.Id, lot.LotTypeId);
        // The validator's failure is a plain Exception whose message starts with the fixed prefix.
        var ex = await Assert.ThrowsAsync<Exception>(() => svc.SaveAsync(new Lot { Code = "L2" }));
        Assert.StartsWith("Lote inválido: ", ex.Message);
        // A lot with only a code and a type passes, while L2 lacked the type. L3 is the row each
        // filter below must leave out.
        var other = await svc.SaveAsync(new Lot { Code = "L3", LotTypeId = await NewId<LotType>() });
        foreach (var filter in new LotFilter[] { new() { ProductId = product }, new() { LotTypeId = type.Id }, new() { Code = "L1" }, new() { PackingCenterLocationId = location },
            new() { ProductionDate = day }, new() { SequenceNumber = 5 }, new() { SeriesId = series } })
        {
            // Each filter, applied alone, returns only L1.
            One(lot, await svc.GetAllAsync(filter));
        }
        var ofType = new LotFilter { LotTypeId = type.Id };
        // The latest update among lots of this type is L1's own time.
        Assert.Equal(lot.UpdatedAt, await svc.GetLastUpdatedAtAsync(ofType));
        // The since-time is exclusive, so L1 itself is not returned.
        Assert.Empty(await svc.GetUpdatedSinceAsync(lot.UpdatedAt, ofType));
        // L3 was saved after L1, so it is the only newer lot.
        One(other, await svc.GetUpdatedSinceAsync(lot.UpdatedAt, new LotFilter()));

        // The counter is keyed by series, location and date.
        Task<int> Next(DateTime date) => Get<ILotSequenceCounterService>().GetNextSequenceNumberAsync(series, location, date);
        // One date gives 1, 2, 3; the next day starts again at 1.
        Assert.Equal(new[] { 1, 2, 3, 1 }, new[] { await Next(day), await Next(day), await Next(day), await Next(day.AddDays(1)) });
    }

    [Fact]
    public async Task HandlingUnit_SavesAndCountsPerSeriesLocationAndDay()
    {
        var svc = Get<IHandlingUnitService>();
        var type = await Add(new HandlingUnitType());
        var series = await Add(new Series());
        var otherSeries = await Add(new Series());
        var day = new DateTime(2026, 5, 6, 10, 0, 0);
        // The first unit uses navigations and counter 4. The later ones vary one thing at a time:
        // the hour, the day, the location code, the series.
        var first = await svc.SaveAsync(new HandlingUnit { HandlingUnitIdentifier = "HU1", HandlingUnitType = type, Series = series, LocationCode = "W1", Date = day, Counter = 4 });
        await svc.SaveAsync(new HandlingUnit { SeriesId = series.Id, LocationCode = "W1", Date = day.AddHours(5), Counter = 7 });
        await svc.SaveAsync(new HandlingUnit { SeriesId = series.Id, LocationCode = "W1", Date = day.AddDays(1), Counter = 9 });
        await svc.SaveAsync(new HandlingUnit { SeriesId = series.Id, LocationCode = "W2", Date = day, Counter = 9 });
        var last = await svc.SaveAsync(new HandlingUnit { SeriesId = otherSeries.Id, LocationCode = "W1", Date = day, Counter = 9 });
        // For this series, location code W1 and date, the units have counters 4 and 7, five hours
        // apart, so 7 is returned. The next-day, W2 and other-series units, each with 9, are left
        // out. The location is matched by Code.
        Assert.Equal(7, await svc.GetLastCounterAsync(series, new Location { Code = "W1" }, day.Date));
        // No unit that day gives 0.
        Assert.Equal(0, await svc.GetLastCounterAsync(series, new Location { Code = "W1" }, day.AddDays(-1)));
        Assert.Equal((type.Id, series.Id), ((await svc.FindByLabelCodeAsync("HU1"))!.HandlingUnitTypeId, first.SeriesId));
        Assert.Null(await svc.FindByLabelCodeAsync("HU9"));

        var ofSeries = new HandlingUnitFilter { SeriesId = series.Id };
        // Four of the five units belong to this series.
        Assert.Equal(4, (await svc.GetAllAsync(ofSeries)).Count);
        // The three units saved after the first.
        Assert.Equal(3, (await svc.GetUpdatedSinceAsync(first.UpdatedAt, ofSeries)).Count);
        // The other series' unit was saved last, so this series' latest time is earlier than that
        // unit's.
        Assert.True(await svc.GetLastUpdatedAtAsync(ofSeries) < last.UpdatedAt);
        Assert.Equal(last.UpdatedAt, await svc.GetLastUpdatedAtAsync(new HandlingUnitFilter { SeriesId = otherSeries.Id }));
    }

    [Fact]
    public async Task SequenceCounters_CountPerScope()
    {
        var svc = Get<ISequenceCounterService>();
        Task<long> Sscc(string prefix, int digit) => svc.AllocateNextSsccNumberAsync(prefix, digit);
        // SSCC numbers count per prefix and digit: 1, 2, 3 for one pair, then a new digit or a new
        // prefix starts at 1.
        Assert.Equal(new[] { 1L, 2, 3, 1, 1 }, new[] { await Sscc("560123", 0), await Sscc("560123", 0), await Sscc("560123", 0), await Sscc("560123", 1), await Sscc("560999", 0) });

        // These series and locations are never saved; only their Ids matter here.
        Series series = new() { Id = Guid.NewGuid() }, otherSeries = new() { Id = Guid.NewGuid() };
        Location place = new() { Id = Guid.NewGuid() }, otherPlace = new() { Id = Guid.NewGuid() };
        var day = new DateTime(2026, 1, 1, 8, 0, 0);
        Task<long> Lpn(Series s, Location l, DateTime d) => svc.AllocateNextLpnNumberAsync(s, l, d);
        // LPN numbers count per series, location and day: three hours later continues at 2, and
        // the next day, another series or another location each start at 1.
        Assert.Equal(new[] { 1L, 2, 1, 1, 1 }, new[] { await Lpn(series, place, day), await Lpn(series, place, day.AddHours(3)), await Lpn(series, place, day.AddDays(1)),
            await Lpn(otherSeries, place, day), await Lpn(series, otherPlace, day) });
    }

    [Fact]
    public async Task TradeLotsAndProductionBatches_Save()
    {
        var tradeLots = Get<ITradeLotService>();
        // A second trade lot, so the code lookup has a row to skip.
        await tradeLots.SaveAsync(new TradeLot { Code = "TL2" });
        var tradeLot = await tradeLots.SaveAsync(new TradeLot { Code = "TL1" });
        Same(tradeLot, await tradeLots.FindByCodeAsync("TL1"));

        var batches = Get<IProductionBatchService>();
        var series = await Add(new Series());
        // The series is given as a navigation, and the reload shows it stored as SeriesId.
        var batch = (await batches.SaveAsync(new ProductionBatch { ProductionRunId = await NewId<ProductionRun>(), Series = series, BatchCode = "B1" }))!;
        Assert.Equal(series.Id, (await batches.FindByIdAsync(batch.Id!.Value))!.SeriesId);
        // A batch with no run and no series fails validation with a fixed message prefix.
        var ex = await Assert.ThrowsAsync<Exception>(() => batches.SaveAsync(new ProductionBatch { BatchCode = "B2" }));
        Assert.StartsWith("Lote de produção inválido: ", ex.Message);
    }
}
