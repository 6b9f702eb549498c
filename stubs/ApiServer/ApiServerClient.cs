// Stand-in for the central server: the terminal's connection to it, over the server's own SQLite
// database, joined with AddSharedDB like the terminal's and answered by the project's own repositories.
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Shared.Client.Interfaces;
using Shared.Data.DbContexts;
using Shared.DB;

namespace ApiServer;

public sealed class ApiServerClient : IApiClient, IDisposable
{
    private readonly SqliteConnection _connection;
    private readonly ServiceProvider _provider;
    private readonly IServiceScope _scope;

    public ApiServerClient(string connectionString = "Data Source=:memory:")
    {
        _connection = new SqliteConnection(connectionString);
        _connection.Open();
        _provider = new ServiceCollection().AddSharedDB(_connection).BuildServiceProvider();
        _scope = _provider.CreateScope();
        Get<AppDbContext>().Database.EnsureCreated();
        Hub = new ApiServerHub(_scope.ServiceProvider);
    }

    public IApiHub Hub { get; }

    public bool IsConnected { get; private set; }

    public event Func<Task>? Connected;

    /// <summary>A service or repository of the server, over the server's database.</summary>
    public T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

    public async Task ConnectAsync()
    {
        IsConnected = true;
        foreach (var handler in Connected?.GetInvocationList().Cast<Func<Task>>() ?? [])
        {
            await handler();
        }
    }

    public void Disconnect() => IsConnected = false;

    public void Dispose()
    {
        _scope.Dispose();
        _provider.Dispose();
        _connection.Dispose();
    }
}
