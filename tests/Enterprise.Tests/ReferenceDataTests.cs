using Microsoft.Extensions.DependencyInjection;
using Shared.Data.Common;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DB.Interfaces;
using Shared.Events;
using Shared.Interfaces;

namespace Enterprise.Tests;

public class ReferenceDataTests
{
    public static TheoryData<string> Names => new(("ActivityStatus Address Country Series StockTrackingType ProductType UOM UOMCategory Vehicle Employee "
        + "EggGrade EggGraderType EggProductionSystem EggSize EggDefect HandlingUnitType LocationType LotType DocumentType DocumentStatus "
        + "DocumentTypeDocumentStatusMapping DocumentLine DocumentLineAllocation EggGraderProductionSystemMapping PackSpecLevel PackSpecMaterial "
        + "PackSpecProduct ProductEggSizeMapping ProductHandlingUnitTypeMapping ProductPackaging ProductionRunStatus ProductionRunSupplyStatus "
        + "ProductionState TerminalScreen TerminalState TerminalTemplateScreen TerminalType BOM").Split(' '));

    [Theory, MemberData(nameof(Names))]
    public Task Service_does_each_job(string name)
    {
        var entity = typeof(Country).Assembly.GetType($"Shared.Data.Entities.{name}")!;
        var service = typeof(ICountryService).Assembly.GetType($"Shared.Interfaces.I{name}Service")!;
        return (Task)GetType().GetMethod(nameof(Job))!.MakeGenericMethod(entity).Invoke(null, [service])!;
    }

    public static async Task Job<T>(Type serviceType) where T : BaseDbEntity, new()
    {
        using var host = new TestHost();
        var svc = (IBaseEntityService<T>)host.Get<IServiceProvider>().GetRequiredService(serviceType);
        var a = (await svc.AddAsync(new T()))!;
        var b = (await svc.SaveAsync(new T()))!;
        var stamp = b.UpdatedAt;
        Assert.Same(b, await svc.SaveAsync(b));
        Assert.True(b.UpdatedAt > stamp);
        var c = new T();
        Assert.Equal((1, 1), await svc.SaveManyAsync([c, a]));
        Assert.True(await svc.DeleteAsync(a));
        Assert.Equal([typeof(EntityCreatedEvent<T>), typeof(EntityCreatedEvent<T>), typeof(EntityUpdatedEvent<T>), typeof(EntitiesChangedEvent<T>), typeof(EntityDeletedEvent<T>)],
            host.Events.Select(e => e.GetType()));

        Assert.Equal(b.UpdatedAt, (await svc.FindByIdAsync(b.Id!.Value))!.UpdatedAt);
        Assert.Equal(2, (await svc.GetByIdsAsync([a.Id!.Value, b.Id.Value])).Count);
        Assert.Equal(2, (await svc.GetAllAsync()).Count);
        Assert.Equal(3, (await svc.GetAllAsync(includeDeleted: true)).Count);
        Assert.Equal(new[] { b.Id, c.Id }.Order(), (await svc.GetUpdatedSinceAsync(stamp)).Select(e => e.Id).Order());
        Assert.Equal(a.UpdatedAt, await host.Get<IBaseEntityRepository<T>>().GetLastUpdatedAt());
        Assert.Equal(typeof(T) == typeof(ProductPackaging) ? 2 : 1, await svc.GetCountAsync(c.Id!.Value.ToString()[..8]));

        var last = await svc.GetPaginatedAsync(-1, 1);
        Assert.Equal((2, 2, 2), (last.CurrentPage, last.TotalPages, last.TotalItems));
        Assert.Equal(c.Id, Assert.Single(last.Items).Id);
        Assert.Equal(2, (await svc.GetPaginatedAsync(5, 10)).Items.Count);
        List<OrderCriterion<T>> byIdDesc = [new() { KeySelector = e => e.Id!, Descending = true }];
        var ordered = (await svc.GetPaginated2Async(1, 10, orderCriteria: byIdDesc)).Items.Select(e => e.Id).ToList();
        Assert.Equal(new[] { b.Id, c.Id }.OrderDescending(), ordered);
        Assert.Equal(ordered[0], (await svc.GetFirstAsync(byIdDesc))!.Id);
        Assert.Equal(ordered[1], (await svc.GetLastAsync(byIdDesc))!.Id);
        Assert.Equal(ordered[1], (await svc.GetNextAsync(ordered[0]!.Value, byIdDesc))!.Id);
        Assert.Equal(ordered[0], (await svc.GetPreviousAsync(ordered[1]!.Value, byIdDesc))!.Id);

        var old = new DateTime(2020, 1, 2);
        var synced = new T { Id = Guid.NewGuid(), CreatedAt = old, UpdatedAt = old };
        await svc.SyncManyAsync([synced]);
        var found = (await svc.FindByIdAsync(synced.Id.Value))!;
        Assert.Equal((old, old), (found.CreatedAt, found.UpdatedAt));
    }

    [Fact]
    public async Task Finders_return_only_their_rows()
    {
        using var host = new TestHost();
        async Task<T> Add<T>(T e) where T : BaseDbEntity => await host.Get<IBaseEntityRepository<T>>().AddAsync(e);
        static void One<T>(T expected, List<T> found) where T : BaseDbEntity => Assert.Equal(expected.Id, Assert.Single(found).Id);
        var product = await Add(new Product());
        var pid = product.Id!.Value;

        await Add(new Country { Iso2 = "ES" });
        Assert.Equal("PT", (await host.Get<ICountryService>().FindByIso2Async((await Add(new Country { Iso2 = "PT" })).Iso2))!.Iso2);
        await Add(new Series { Code = "A" });
        Assert.Equal("B", (await host.Get<ISeriesService>().FindByCodeAsync((await Add(new Series { Code = "B" })).Code))!.Code);
        await Add(new Employee { Code = "A" });
        Assert.Equal("B", (await host.Get<IEmployeeService>().FindByCodeAsync((await Add(new Employee { Code = "B" })).Code))!.Code);
        await Add(new DocumentStatus { Code = "A" });
        Assert.Equal("B", (await host.Get<IDocumentStatusService>().FindByCodeAsync((await Add(new DocumentStatus { Code = "B" })).Code))!.Code);
        await Add(new Vehicle { LicensePlate = "A" });
        Assert.Equal("B", (await host.Get<IVehicleService>().FindByLicensePlateAsync((await Add(new Vehicle { LicensePlate = "B" })).LicensePlate))!.LicensePlate);
        await Add(new UOM());
        var unit = await Add(new UOM { IsSystemBaseUnit = true });
        Assert.Equal(unit.Id, (await host.Get<IUOMService>().GetSystemBaseUnitAsync()).Id);

        await Add(new BOM());
        One(await Add(new BOM { ProductId = pid }), await host.Get<IBOMService>().GetByProductIdAsync(pid));
        var document = await Add(new Document());
        await Add(new DocumentLine());
        var line = await Add(new DocumentLine { DocumentId = document.Id });
        One(line, await host.Get<IDocumentLineService>().GetByDocumentIdAsync(document.Id!.Value));
        await Add(new DocumentLineAllocation());
        One(await Add(new DocumentLineAllocation { DocumentLineId = line.Id }), await host.Get<IDocumentLineAllocationService>().GetByDocumentLineIdAsync(line.Id!.Value));
        var type = await Add(new DocumentType());
        await Add(new DocumentTypeDocumentStatusMapping());
        One(await Add(new DocumentTypeDocumentStatusMapping { DocumentTypeId = type.Id }), await host.Get<IDocumentTypeDocumentStatusMappingService>().GetByDocumentTypeIdAsync(type.Id!.Value));
        var grader = await Add(new EggGrader());
        await Add(new EggGraderProductionSystemMapping());
        One(await Add(new EggGraderProductionSystemMapping { EggGraderId = grader.Id }), await host.Get<IEggGraderProductionSystemMappingService>().GetByEggGraderIdAsync(grader.Id!.Value));
        var spec = await Add(new PackSpec());
        await Add(new PackSpecLevel());
        One(await Add(new PackSpecLevel { PackSpecId = spec.Id }), await host.Get<IPackSpecLevelService>().GetByPackSpecIdAsync(spec.Id!.Value));
        await Add(new PackSpecProduct());
        One(await Add(new PackSpecProduct { ProductId = pid }), await host.Get<IPackSpecProductService>().GetByProductIdAsync(pid));
        await Add(new ProductEggSizeMapping());
        var size = await Add(new ProductEggSizeMapping { ProductId = pid });
        One(size, await host.Get<IProductEggSizeMappingService>().GetByProductIdAsync(pid));
        One(size, await host.Get<IProductEggSizeMappingService>().GetAllAsync(new ProductEggSizeMappingFilter { ProductId = pid }));
        await Add(new ProductHandlingUnitTypeMapping());
        One(await Add(new ProductHandlingUnitTypeMapping { ProductId = pid }), await host.Get<IProductHandlingUnitTypeMappingService>().GetAllAsync(new ProductHandlingUnitTypeMappingFilter { ProductId = pid }));
    }

    [Fact]
    public async Task Company_is_the_row_with_the_empty_id_and_its_country()
    {
        using var host = new TestHost();
        var countries = host.Get<ICountryService>();
        var pt = (await countries.AddAsync(new Country { Name = "Portugal" }))!;
        var es = (await countries.AddAsync(new Country { Name = "Spain" }))!;
        await host.Get<ICompanyRepository>().AddAsync(new Company { Id = Guid.Empty, CountryId = pt.Id });
        var svc = host.Get<ICompanyService>();
        var company = await svc.GetAsync();
        Assert.Equal((Guid.Empty, "Portugal"), (company.Id!.Value, company.Country!.Name));
        company.CountryId = es.Id;
        await svc.UpdateAsync(company);
        Assert.Equal("Spain", (await svc.GetAsync()).Country!.Name);
    }

    [Fact]
    public async Task Base_rules_hold()
    {
        using var host = new TestHost();
        var svc = host.Get<ICountryService>();
        var first = (await svc.AddAsync(new Country { Name = "A" }))!;
        var second = (await svc.AddAsync(new Country { Name = "B" }))!;
        var gone = (await svc.AddAsync(new Country { Name = "Gone" }))!;
        await svc.DeleteAsync(gone);

        // deleted rows hidden unless asked for
        Assert.Equal(2, (await svc.GetAllAsync()).Count);
        Assert.Equal(2, (await svc.GetUpdatedSinceAsync(DateTime.MinValue)).Count);
        Assert.Equal(3, (await svc.GetUpdatedSinceAsync(DateTime.MinValue, includeDeleted: true)).Count);
        Assert.Equal(0, await svc.GetCountAsync("Gone"));
        Assert.Equal(second.Id, (await svc.GetLastAsync())!.Id);
        Assert.Null(await svc.GetNextAsync(second.Id!.Value));

        // page clamping and next/previous at either end
        var page = await svc.GetPaginatedAsync(9, 1);
        Assert.Equal((2, second.Id), (page.CurrentPage, Assert.Single(page.Items).Id));
        page = await svc.GetPaginated2Async(0, 1);
        Assert.Equal((1, first.Id), (page.CurrentPage, Assert.Single(page.Items).Id));
        Assert.Null(await svc.GetPreviousAsync(first.Id!.Value));
        Assert.Equal(second.Id, (await svc.GetNextAsync(first.Id.Value))!.Id);

        // a sync keeps ids and update stamps, of existing rows too
        var old = new DateTime(2021, 5, 6);
        await svc.SyncManyAsync([new Country { Id = first.Id, Name = "A2", CreatedAt = old, UpdatedAt = old }]);
        var synced = (await svc.FindByIdAsync(first.Id.Value))!;
        Assert.Equal(("A2", old, old), (synced.Name, synced.CreatedAt, synced.UpdatedAt));

        // an update of a detached entity while another instance with its id is tracked
        var tracked = await host.Get<AppDbContext>().Countries.FindAsync(second.Id);
        await svc.UpdateAsync(new Country { Id = second.Id, Name = "B2", CreatedAt = second.CreatedAt });
        Assert.Equal("B2", (await svc.FindByIdAsync(second.Id!.Value))!.Name);
    }
}
