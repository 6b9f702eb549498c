// Stand-in for the central server: joins it to the terminal's container.
using Microsoft.Extensions.DependencyInjection;
using Shared.Client.Interfaces;
using Shared.Interfaces;

namespace ApiServer;

public static class ApiServerServiceCollectionExtensions
{
    public const string ApiKey = "Api";

    /// <summary>Adds the server as the terminal's IApiClient, and its document, trade-lot and product-packaging services under the key "Api".</summary>
    public static IServiceCollection AddApiServer(this IServiceCollection services, ApiServerClient server)
    {
        services.AddSingleton<IApiClient>(server);
        services.AddKeyedSingleton(ApiKey, (_, _) => server.Get<IDocumentService>());
        services.AddKeyedSingleton(ApiKey, (_, _) => server.Get<ITradeLotService>());
        services.AddKeyedSingleton(ApiKey, (_, _) => server.Get<IProductPackagingService>());
        return services;
    }
}
