/*
 * Registers the program's services with a dependency-injection container as singletons, so every
 * component that injects one of them receives the same instance for the container's lifetime. The
 * extension method adds them one after another and returns the same collection, so a host can
 * chain further registrations onto it.
 */
using Microsoft.Extensions.DependencyInjection;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop;

/// <summary>
/// The program's singletons, in one list for every host of the screens (the WPF window, the tests),
/// so a service added once is there everywhere.
/// </summary>
public static class AppServices
{
    /// <summary>
    /// Returns the collection it was given. Registering a type a second time would add another
    /// descriptor, and the container resolves the last one registered.
    /// </summary>
    public static IServiceCollection AddDorviNorServices(this IServiceCollection services)
    {
        services.AddSingleton<StoreSettingsService>();
        services.AddSingleton<CatalogueService>();
        services.AddSingleton<ConnectivityService>();
        services.AddSingleton<PowerService>();
        services.AddSingleton<PosSettingsService>();
        services.AddSingleton<PresetService>();
        services.AddSingleton<WhatsAppService>();
        services.AddSingleton<AuthService>();
        services.AddSingleton<PrinterService>();
        services.AddSingleton<ScaleService>();
        services.AddSingleton<ScannerService>();
        services.AddSingleton<CorporateService>();
        services.AddSingleton<PdfService>();
        services.AddSingleton<BackupService>();
        services.AddSingleton<HoldService>();
        services.AddSingleton<DisplayService>();
        services.AddSingleton<TemplateService>();
        services.AddSingleton<OrderService>();
        services.AddSingleton<CashService>();
        services.AddSingleton<ReportService>();
        services.AddSingleton<LicenceService>();
        services.AddSingleton<SyncService>();
        services.AddSingleton<CloudBackupService>();
        services.AddSingleton<UpdateService>();
        return services;
    }
}
