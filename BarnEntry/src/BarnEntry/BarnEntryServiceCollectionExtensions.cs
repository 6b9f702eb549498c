using BarnEntry.Configuration;
using BarnEntry.Managers;
using Microsoft.Extensions.DependencyInjection;
using Reporting.Interfaces;
using Reporting.Services;
using Shared.Client.Managers;

namespace BarnEntry;

public static class BarnEntryServiceCollectionExtensions
{
    /// <summary>
    /// Adds DBSyncManager with its settings (read from <paramref name="settingsPath"/>, or settings.json beside
    /// the program), session and report files. It also needs AddSharedDB, an IApiClient and the "Api" services.
    /// </summary>
    public static IServiceCollection AddBarnEntry(this IServiceCollection services, string? settingsPath = null)
    {
        // The settings manager is built here with the given path, so every resolve sees that one
        // path. A null path falls back to settings.json beside the program.
        services.AddSingleton(new SettingsManager(settingsPath));
        services.AddSingleton<SessionManager>();
        services.AddScoped<IReportFileService, DBReportFileService>();
        // Scoped, so each scope builds its own manager. Each one subscribes its own Connected
        // handler and keeps its own initial-sync flag.
        services.AddScoped<DBSyncManager>();
        return services;
    }
}
