/*
 * Wires the shared data services to one open in-memory SQLite connection, lets a test adjust the
 * registrations, and resolves services from one scope so they share that database.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Shared.Data.DbContexts;
using Shared.DB;
using Shared.Events;

namespace Enterprise.Tests;

/// <summary>The library joined as the program joins it, over one SQLite database in memory.</summary>
public sealed class TestHost : IDisposable
{
    /// <summary>
    /// An in-memory SQLite database lasts only while its connection is open, so it stays open until
    /// Dispose.
    /// </summary>
    private readonly SqliteConnection _connection = new("Data Source=:memory:");
    private readonly ServiceProvider _provider;
    private readonly IServiceScope _scope;

    public TestHost(Action<IServiceCollection>? configure = null)
    {
        _connection.Open();
        var services = new ServiceCollection().AddSharedDB(_connection);
        configure?.Invoke(services);
        _provider = services.BuildServiceProvider();
        _scope = _provider.CreateScope();
        // Creates the schema from the model, which needs the connection opened above.
        Get<AppDbContext>().Database.EnsureCreated();
    }

    public T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

    public T Get<T>(string key) where T : notnull => _scope.ServiceProvider.GetRequiredKeyedService<T>(key);

    public IReadOnlyList<object> Events => Get<InMemoryEntityEventStore>().Events;

    public void Dispose()
    {
        // Disposed in reverse order, with the connection last.
        _scope.Dispose();
        _provider.Dispose();
        _connection.Dispose();
    }
}
