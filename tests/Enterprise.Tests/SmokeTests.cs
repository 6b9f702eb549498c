using Shared.Data.Entities;
using Shared.Interfaces;

namespace Enterprise.Tests;

public class SmokeTests
{
    [Fact]
    public async Task Builds()
    {
        using var host = new TestHost();
        var svc = host.Get<ICountryService>();
        var c = await svc.SaveAsync(new Country { Name = "Portugal", Iso2 = "PT" });
        Assert.NotNull(c!.Id);
    }
}
