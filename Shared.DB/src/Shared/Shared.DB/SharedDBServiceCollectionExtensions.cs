/*
 * Wires the data layer into dependency injection by naming convention: a class is picked up only
 * if its name starts with "DB" and ends with "Repository" or "Service". Repositories are reachable
 * only through their contracts; services also by concrete type, and their contract factories
 * return that same scoped instance.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Shared.Common.Services;
using Shared.Data.DbContexts;
using Shared.Events;
using Shared.Events.Interfaces;

namespace Shared.DB;

public static class SharedDBServiceCollectionExtensions
{
    public const string DBKey = "DB";

    /// <summary>
    /// Adds the AppDbContext over the given SQLite connection, every repository and DB service under
    /// its interfaces (the services also under the key "DB"), and the in-process event store.
    /// </summary>
    public static IServiceCollection AddSharedDB(this IServiceCollection services, SqliteConnection connection)
    {
        services.AddLogging();
        services.AddDbContext<AppDbContext>(options => options.UseSqlite(connection));
        services.AddSingleton<InMemoryEntityEventStore>();
        // Forwards the interface to the one singleton, so both types resolve to the same store.
        services.AddSingleton<IEntityEventStore>(sp => sp.GetRequiredService<InMemoryEntityEventStore>());
        services.AddScoped<ProductionReplenishmentService>();

        // The generic base DBBaseEntityRepository<T> fails the IsGenericType test, and DB classes
        // ending in neither Repository nor Service register nothing.
        var types = typeof(SharedDBServiceCollectionExtensions).Assembly.GetTypes()
            .Where(t => t is { IsClass: true, IsAbstract: false, IsGenericType: false } && t.Name.StartsWith("DB"));
        foreach (var type in types)
        {
            if (type.Name.EndsWith("Repository"))
            {
                foreach (var contract in type.GetInterfaces().Where(i => i.Namespace == "Shared.DB.Interfaces"))
                {
                    services.AddScoped(contract, type);
                }
            }
            else if (type.Name.EndsWith("Service"))
            {
                services.AddScoped(type);
                foreach (var contract in type.GetInterfaces().Where(i => i.Namespace == "Shared.Interfaces" && !i.IsGenericType))
                {
                    services.AddScoped(contract, sp => sp.GetRequiredService(type));
                    // The keyed entry stays reachable under DBKey even if a later registration
                    // replaces the unkeyed one, since the container resolves the last
                    // registration.
                    services.AddKeyedScoped(contract, DBKey, (sp, _) => sp.GetRequiredService(type));
                }
            }
        }
        return services;
    }
}
