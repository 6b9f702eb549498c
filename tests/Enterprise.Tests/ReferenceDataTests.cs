/*
 * Checks the shared entity-service contract on many entity types, plus the single-row finders, the
 * company row and base rules. Service_DoesEachJob maps each name to an entity type and its
 * I{name}Service interface by reflection. It then runs Job<T>, so one generic sequence of add,
 * save, delete, query, paging and sync covers every listed service. Each test builds its own
 * TestHost, whose Events list records what the services raise, in order.
 */
using Microsoft.Extensions.DependencyInjection;
using Shared.Data.Common;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DB.Interfaces;
using Shared.Events;
using Shared.Interfaces;
using System.Reflection;

namespace Enterprise.Tests;

public class ReferenceDataTests
{
    /// <summary>
    /// One theory case per space-separated name. Each name must match a class in
    /// Shared.Data.Entities and an I{name}Service in Shared.Interfaces, or the lookups below yield
    /// null.
    /// </summary>
    public static TheoryData<string> Names => new(("ActivityStatus Address Country Series StockTrackingType ProductType UOM UOMCategory Vehicle Employee "
        + "EggGrade EggGraderType EggProductionSystem EggSize EggDefect HandlingUnitType LocationType LotType DocumentType DocumentStatus "
        + "DocumentTypeDocumentStatusMapping DocumentLine DocumentLineAllocation EggGraderProductionSystemMapping PackSpecLevel PackSpecMaterial "
        + "PackSpecProduct ProductEggSizeMapping ProductHandlingUnitTypeMapping ProductPackaging ProductionRunStatus ProductionRunSupplyStatus "
        + "ProductionState TerminalScreen TerminalState TerminalTemplateScreen TerminalType BOM").Split(' '));

    [Theory, MemberData(nameof(Names))]
    public Task Service_DoesEachJob(string name)
    {
        // Both assemblies are found through Country and ICountryService, so only types in those
        // assemblies can be named.
        var entity = typeof(Country).Assembly.GetType($"Shared.Data.Entities.{name}")!;
        var service = typeof(ICountryService).Assembly.GetType($"Shared.Interfaces.I{name}Service")!;
        // Job is private and static, hence NonPublic | Static. Its task is returned so xUnit
        // awaits it.
        return (Task)GetType().GetMethod(nameof(Job), BindingFlags.NonPublic | BindingFlags.Static)!.MakeGenericMethod(entity).Invoke(null, [service])!;
    }

    private static async Task Job<T>(Type serviceType) where T : BaseDbEntity, new()
    {
        using var host = new TestHost();
        // Resolved by its concrete interface type, then used through the generic base interface
        // the cast requires.
        var svc = (IBaseEntityService<T>)host.Get<IServiceProvider>().GetRequiredService(serviceType);
        // a comes from AddAsync and b from SaveAsync on a new entity; both count as creations in
        // the event check below.
        var a = (await svc.AddAsync(new T()))!;
        var b = (await svc.SaveAsync(new T()))!;
        var stamp = b.UpdatedAt;
        // Saving an entity that already exists returns the same instance and moves its UpdatedAt
        // forward.
        Assert.Same(b, await svc.SaveAsync(b));
        Assert.True(b.UpdatedAt > stamp);
        var c = new T();
        // c is new and a is already stored, so (1, 1) is expected.
        Assert.Equal((1, 1), await svc.SaveManyAsync([c, a]));
        Assert.True(await svc.DeleteAsync(a));
        // One event per call: two creations, b's update, a single batch event for SaveManyAsync,
        // and a's deletion.
        Assert.Equal([typeof(EntityCreatedEvent<T>), typeof(EntityCreatedEvent<T>), typeof(EntityUpdatedEvent<T>), typeof(EntitiesChangedEvent<T>), typeof(EntityDeletedEvent<T>)],
            host.Events.Select(e => e.GetType()));

        Assert.Equal(b.UpdatedAt, (await svc.FindByIdAsync(b.Id!.Value))!.UpdatedAt);
        // a is deleted, so asking for both Ids returns only b.
        Assert.Equal(b.Id, Assert.Single(await svc.GetByIdsAsync([a.Id!.Value, b.Id.Value])).Id);
        Assert.Equal(2, (await svc.GetAllAsync()).Count);
        Assert.Equal(3, (await svc.GetAllAsync(includeDeleted: true)).Count);
        // a was also changed after stamp, but it is deleted, so only b and c come back.
        Assert.Equal(new[] { b.Id, c.Id }.Order(), (await svc.GetUpdatedSinceAsync(stamp)).Select(e => e.Id).Order());
        // a was saved last and then deleted, yet the repository's latest stamp still matches a's.
        Assert.Equal(a.UpdatedAt, await host.Get<IBaseEntityRepository<T>>().GetLastUpdatedAt());
        // The search text is the first eight characters of c's Id. ProductPackaging is expected to
        // match two rows where the other types match one.
        Assert.Equal(typeof(T) == typeof(ProductPackaging) ? 2 : 1, await svc.GetCountAsync(c.Id!.Value.ToString()[..8]));

        // A page of -1 gives the last page: with two live rows at one per page, that is page 2,
        // holding c.
        var last = await svc.GetPaginatedAsync(-1, 1);
        Assert.Equal((2, 2, 2), (last.CurrentPage, last.TotalPages, last.TotalItems));
        Assert.Equal(c.Id, Assert.Single(last.Items).Id);
        // Page 5 of size 10 falls back to the only page, which holds both rows.
        Assert.Equal(2, (await svc.GetPaginatedAsync(5, 10)).Items.Count);
        // Ordering by Id descending fixes the order that first, last, next and previous are
        // checked against.
        List<OrderCriterion<T>> byIdDesc = [new() { KeySelector = e => e.Id!, Descending = true }];
        var ordered = (await svc.GetPaginated2Async(1, 10, orderCriteria: byIdDesc)).Items.Select(e => e.Id).ToList();
        Assert.Equal(new[] { b.Id, c.Id }.OrderDescending(), ordered);
        Assert.Equal(ordered[0], (await svc.GetFirstAsync(byIdDesc))!.Id);
        Assert.Equal(ordered[1], (await svc.GetLastAsync(byIdDesc))!.Id);
        Assert.Equal(ordered[1], (await svc.GetNextAsync(ordered[0]!.Value, byIdDesc))!.Id);
        Assert.Equal(ordered[0], (await svc.GetPreviousAsync(ordered[1]!.Value, byIdDesc))!.Id);

        var old = new DateTime(2020, 1, 2);
        var synced = new T { Id = Guid.NewGuid(), CreatedAt = old, UpdatedAt = old };
        // Synced rows keep the CreatedAt and UpdatedAt they bring instead of being stamped.
        await svc.SyncManyAsync([synced]);
        var found = (await svc.FindByIdAsync(synced.Id.Value))!;
        Assert.Equal((old, old), (found.CreatedAt, found.UpdatedAt));
    }

    [Fact]
    public async Task Finders_ReturnOnlyTheirRows()
    {
        using var host = new TestHost();
        async Task<T> Add<T>(T entity) where T : BaseDbEntity => await host.Get<IBaseEntityRepository<T>>().AddAsync(entity);
        // Adds a default T first, then the match, so the finder must pick out the match. Its
        // result may be one entity or a sequence of exactly one.
        async Task Finds<T>(T match, Func<Task<object?>> find) where T : BaseDbEntity, new()
        {
            await Add(new T());
            await Add(match);
            var found = await find();
            Assert.Equal(match.Id, (found as T ?? Assert.Single((IEnumerable<T>)found!)).Id);
        }
        // The Ids of these rows are the keys the finders below filter on.
        var product = (await Add(new Product())).Id!.Value;
        var document = (await Add(new Document())).Id!.Value;
        var type = (await Add(new DocumentType())).Id!.Value;
        var grader = (await Add(new EggGrader())).Id!.Value;
        var spec = (await Add(new PackSpec())).Id!.Value;
        // line is stored by the Finds call for it, and its Id is read afterwards for the
        // allocation, so those two calls must stay in this order.
        var line = new DocumentLine { DocumentId = document };

        await Finds(new Country { Iso2 = "PT" }, async () => await host.Get<ICountryService>().FindByIso2Async("PT"));
        await Finds(new Series { Code = "B" }, async () => await host.Get<ISeriesService>().FindByCodeAsync("B"));
        await Finds(new Employee { Code = "B" }, async () => await host.Get<IEmployeeService>().FindByCodeAsync("B"));
        await Finds(new DocumentStatus { Code = "B" }, async () => await host.Get<IDocumentStatusService>().FindByCodeAsync("B"));
        await Finds(new Vehicle { LicensePlate = "B" }, async () => await host.Get<IVehicleService>().FindByLicensePlateAsync("B"));
        await Finds(new UOM { IsSystemBaseUnit = true }, async () => await host.Get<IUOMService>().GetSystemBaseUnitAsync());
        await Finds(new BOM { ProductId = product }, async () => await host.Get<IBOMService>().GetByProductIdAsync(product));
        await Finds(line, async () => await host.Get<IDocumentLineService>().GetByDocumentIdAsync(document));
        await Finds(new DocumentLineAllocation { DocumentLineId = line.Id }, async () => await host.Get<IDocumentLineAllocationService>().GetByDocumentLineIdAsync(line.Id!.Value));
        await Finds(new DocumentTypeDocumentStatusMapping { DocumentTypeId = type },
            async () => await host.Get<IDocumentTypeDocumentStatusMappingService>().GetByDocumentTypeIdAsync(type));
        await Finds(new EggGraderProductionSystemMapping { EggGraderId = grader },
            async () => await host.Get<IEggGraderProductionSystemMappingService>().GetByEggGraderIdAsync(grader));
        await Finds(new PackSpecLevel { PackSpecId = spec }, async () => await host.Get<IPackSpecLevelService>().GetByPackSpecIdAsync(spec));
        await Finds(new PackSpecProduct { ProductId = product }, async () => await host.Get<IPackSpecProductService>().GetByProductIdAsync(product));
        var sizes = host.Get<IProductEggSizeMappingService>();
        await Finds(new ProductEggSizeMapping { ProductId = product }, async () => await sizes.GetByProductIdAsync(product));
        // The filter form of the lookup must find the same single row.
        Assert.Single(await sizes.GetAllAsync(new ProductEggSizeMappingFilter { ProductId = product }));
        await Finds(new ProductHandlingUnitTypeMapping { ProductId = product },
            async () => await host.Get<IProductHandlingUnitTypeMappingService>().GetAllAsync(new ProductHandlingUnitTypeMappingFilter { ProductId = product }));
    }

    [Fact]
    public async Task Company_IsTheRowWithTheEmptyIdAndItsCountry()
    {
        using var host = new TestHost();
        var countries = host.Get<ICountryService>();
        var pt = (await countries.AddAsync(new Country { Name = "Portugal" }))!;
        var es = (await countries.AddAsync(new Country { Name = "Spain" }))!;
        // Written through the repository with Guid.Empty as Id; GetAsync is expected to read that
        // row back with its country loaded.
        await host.Get<ICompanyRepository>().AddAsync(new Company { Id = Guid.Empty, CountryId = pt.Id });
        var svc = host.Get<ICompanyService>();
        var company = await svc.GetAsync();
        Assert.Equal((Guid.Empty, "Portugal"), (company.Id!.Value, company.Country!.Name));
        company.CountryId = es.Id;
        // Only CountryId changes; the reread must load the new country's name.
        await svc.UpdateAsync(company);
        Assert.Equal("Spain", (await svc.GetAsync()).Country!.Name);
    }

    [Fact]
    public async Task BaseRules_Hold()
    {
        using var host = new TestHost();
        var svc = host.Get<ICountryService>();
        var first = (await svc.AddAsync(new Country { Name = "A" }))!;
        var second = (await svc.AddAsync(new Country { Name = "B" }))!;
        var gone = (await svc.AddAsync(new Country { Name = "Gone" }))!;
        await svc.DeleteAsync(gone);

        // deleted rows hidden unless asked for
        Assert.Equal(2, (await svc.GetAllAsync()).Count);
        // includeDeleted brings the deleted row back.
        Assert.Equal(2, (await svc.GetUpdatedSinceAsync(DateTime.MinValue)).Count);
        Assert.Equal(3, (await svc.GetUpdatedSinceAsync(DateTime.MinValue, includeDeleted: true)).Count);
        // Search does not count the deleted row.
        Assert.Equal(0, await svc.GetCountAsync("Gone"));
        Assert.Equal(second.Id, (await svc.GetLastAsync())!.Id);
        // The deleted row added after second is skipped, so second has no next.
        Assert.Null(await svc.GetNextAsync(second.Id!.Value));

        // page clamping and next/previous at either end
        var page = await svc.GetPaginatedAsync(9, 1);
        // Page 9 of one-row pages is clamped to the last page, 2.
        Assert.Equal((2, second.Id), (page.CurrentPage, Assert.Single(page.Items).Id));
        page = await svc.GetPaginated2Async(0, 1);
        // Page 0 is raised to page 1.
        Assert.Equal((1, first.Id), (page.CurrentPage, Assert.Single(page.Items).Id));
        Assert.Null(await svc.GetPreviousAsync(first.Id!.Value));
        // a failing page query is an error, not an empty page
        await Assert.ThrowsAnyAsync<Exception>(() => svc.GetPaginatedAsync(1, 1, includes: ["Nope"]));
        await Assert.ThrowsAnyAsync<Exception>(() => svc.GetPaginated2Async(1, 1, includes: ["Nope"]));

        // a sync keeps ids and update stamps, of existing rows too
        var old = new DateTime(2021, 5, 6);
        await svc.SyncManyAsync([new Country { Id = first.Id, Name = "A2", CreatedAt = old, UpdatedAt = old }]);
        var synced = (await svc.FindByIdAsync(first.Id.Value))!;
        Assert.Equal(("A2", old, old), (synced.Name, synced.CreatedAt, synced.UpdatedAt));

        // an update of a detached entity while another instance with its id is tracked
        var tracked = await host.Get<AppDbContext>().Countries.FindAsync(second.Id);
        await svc.UpdateAsync(new Country { Id = second.Id, Name = "B2", CreatedAt = second.CreatedAt });
        Assert.Equal("B2", (await svc.FindByIdAsync(second.Id!.Value))!.Name);

        // a search is for the text itself: "_" and "%" are no wildcards
        await svc.AddAsync(new Country { Name = "X_1" });
        await svc.AddAsync(new Country { Name = "XY1" });
        // "X_" finds only X_1, not XY1, and "%" finds nothing.
        Assert.Equal((1, 0), (await svc.GetCountAsync("X_"), await svc.GetCountAsync("%")));
    }
}
