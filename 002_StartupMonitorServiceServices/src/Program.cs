/*
 * Entry point of the background service. It first makes sure only one process runs, drops to idle
 * CPU priority and sets up Serilog file logging. With --console it also logs to the console.
 * Before the host exists, it loads the JSON configuration and kills processes that are blocked or
 * match blacklist rules. Only then does it build the generic host from ConfigureServices,
 * registered as a Windows service unless in console mode. It runs the host until shutdown and
 * always flushes the log on exit.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using StartupMonitor.Shared.Diagnostics;
using StartupMonitor.Shared.Models;
using StartupMonitor.Service.Pipe;
using StartupMonitor.Service.Services;
using StartupMonitor.Service.Services.Delayed;
using StartupMonitor.Service.Services.VirusScan;

internal class Program
{
    /// <summary>
    /// The Global\ prefix makes the name visible across sessions, so a console run and a service
    /// run cannot coexist.
    /// </summary>
    private const string InstanceMutexName = @"Global\StartupMonitorService";

    private static async Task Main(string[] args)
    {
        var basePath = AppContext.BaseDirectory;
        var configPath = Path.Combine(basePath, "startup-monitor.json");
        var consoleMode = args.Contains("--console");

        // ── Single-instance guard ──
        using var instanceMutex = new Mutex(initiallyOwned: true,
            InstanceMutexName, out var isFirstInstance);

        // The using declaration keeps the mutex owned until Main returns. A second process sees
        // isFirstInstance false and leaves before logging, changing priority or killing anything.
        if (!isFirstInstance)
        {
            // Another service process is already running — exit quietly
            if (consoleMode) Console.WriteLine("Другой экземпляр службы уже запущен — выход.");
            return;
        }

        // Run at the lowest CPU priority
        System.Diagnostics.Process.GetCurrentProcess().PriorityClass = System.Diagnostics.ProcessPriorityClass.Idle;

        // Logging: Information+ to a daily rolling file; in console mode also to the console
        var fileLogger = new LoggerConfiguration()
            .WriteTo.File(
                Path.Combine(basePath, "logs", "service-.log"),
                restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Verbose,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1_073_741_824,
                rollingInterval: RollingInterval.Day,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 14)
            .MinimumLevel.Information()
            .CreateLogger();
        // The file sink accepts Verbose, but the Information minimum drops anything lower. Files
        // roll daily and again at 1,073,741,824 bytes (1 GiB), and 14 are kept.
        Log.Logger = fileLogger;
        if (consoleMode)
        {
            // In console mode this replaces the file-only logger with one writing to both console
            // and file. Only here are Microsoft sources limited to Warning.
            Log.Logger = new LoggerConfiguration()
                .WriteTo.Console()  // console → same levels as the file
                .WriteTo.File(
                    Path.Combine(basePath, "logs", "service-.log"),
                    restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Verbose,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: 1_073_741_824,
                    rollingInterval: RollingInterval.Day,
                    rollOnFileSizeLimit: true,
                    retainedFileCountLimit: 14)
                .MinimumLevel.Information()
                .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
                .CreateLogger();
        }

        // Logs and flushes a crash that escapes all handlers, since the finally block below may
        // not run then.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            Log.Fatal(e.ExceptionObject as Exception, "Необработанное исключение");
            Log.CloseAndFlush();
        };

        try
        {
            Log.Information("StartupMonitor Service starting (mode: {Mode})", consoleMode ? "console" : "windows-service");

            // Auto-report performance metrics every 5 minutes
            ExecutionProfiler.StartAutoReportAsync(TimeSpan.FromMinutes(5),
                report => Log.Information("PERF REPORT (Service):\n{Report}", report));

            // Load failures and similar problems are reported through this callback as warnings
            // rather than thrown.
            var dataStore = new JsonDataStore(configPath, (message, exception) =>
                Log.Warning(exception, "{Message}", message));

            // Kill any blocked/blacklisted processes IMMEDIATELY at startup,
            // before the watcher services start and before async I/O
            var initialConfig = dataStore.Load();
            try
            {
                // Runs synchronously before any hosted service starts. A failure here is only
                // logged, and startup continues.
                EntryOperations.TerminateAllBlocked(initialConfig.Entries);
                EntryOperations.KillProcessesByRules(initialConfig.Blacklist);
            }
            catch (Exception ex) { Log.Warning(ex, "Стартовое завершение заблокированных процессов не выполнено"); }

            // UseSerilog routes host logging through the Log.Logger chosen above, so that logger
            // must be set first.
            var builder = Host.CreateDefaultBuilder(args)
                .UseSerilog()
                .ConfigureServices((_, services) => ConfigureServices(services, dataStore));

            // Register as Windows Service only when NOT running in console mode
            if (!consoleMode)
            {
                // Connects the host's lifetime to the service control manager under the name
                // StartupMonitor.
                builder = builder.UseWindowsService(options =>
                {
                    options.ServiceName = "StartupMonitor";
                });
            }

            var host = builder.Build();

            // If console mode — run host and stay alive (DON'T manage host lifetime manually:
            // host.RunAsync() handles Ctrl+C and SIGTERM automatically via IHostApplicationLifetime)
            if (consoleMode)
            {
                Console.WriteLine("=== StartupMonitor Service (console mode) ===");
                Console.WriteLine($"Config: {configPath}");
                Console.WriteLine("Press Ctrl+C to stop.");
                // RunAsync returns on Ctrl+C or a stop request, after which the finally block
                // flushes the log.
                await host.RunAsync();
                return;
            }

            await host.RunAsync();
        }
        catch (Exception exception)
        {
            // Fatal host errors are logged instead of rethrown, so the process ends normally after
            // flushing.
            Log.Fatal(exception, "Service terminated unexpectedly");
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }

    /// <summary>
    /// Registers the service's components. Main and the tests build their hosts from this one list.
    /// </summary>
    internal static void ConfigureServices(IServiceCollection services, JsonDataStore dataStore)
    {
        // The store built in Main is shared as one instance, so startup kills and all services see
        // the same data.
        services.AddSingleton(dataStore);
        services.AddSingleton<MonitoringStateCoordinator>();
        services.AddSingleton<InitialScanTracker>();
        services.AddSingleton<StartupMonitor.Service.Services.Remote.RemoteNotificationService>();
        services.AddSingleton<NotificationService>();
        services.AddSingleton<BlacklistManager>();
        services.AddSingleton<WindowsFirewallService>();
        // The firewall interface resolves to the same WindowsFirewallService singleton instead of
        // creating a second instance.
        services.AddSingleton<StartupMonitor.Service.Services.Firewall.IPortDefenderFirewall>(sp => sp.GetRequiredService<WindowsFirewallService>());
        services.AddSingleton<ProcessNetworkTracker>();
        services.AddSingleton<NetworkTrafficHistoryService>();
        // The factory makes the hosted service the same object as the singleton other components
        // inject. The same pattern is used for DelayedStartupManager.
        services.AddHostedService<NetworkTrafficHistoryService>(sp => sp.GetRequiredService<NetworkTrafficHistoryService>());
        services.AddSingleton<StartupMonitor.Service.Services.Firewall.NetworkConnectionAlertService>();
        services.AddSingleton<StartupMonitor.Service.Services.Firewall.AccessMatrixCoordinatorService>();
        services.AddSingleton<StartupMonitor.Service.Services.Firewall.ProcessPortDefenderService>();
        services.AddHostedService<StartupMonitor.Service.Services.Firewall.AutoUnbanWorker>();
        services.AddSingleton<HashLookupService>();
        services.AddSingleton<SystemScannerService>();
        services.AddSingleton<ProcessStartupLinker>();
        services.AddSingleton<ProcessMetadataEnricher>();
        services.AddSingleton<StartupMonitor.Service.Services.ProcessMetricsTracker>();
        // The default host starts hosted services in registration order, so the watchers start
        // before the two pipe servers registered last.
        services.AddHostedService<RegistryWatcher>();
        services.AddHostedService<StartupFolderWatcher>();
        services.AddHostedService<ServiceWatcher>();
        services.AddHostedService<TaskSchedulerWatcher>();
        services.AddHostedService<OtherStartupLocationsWatcher>();
        services.AddSingleton<DelayedStartupManager>();
        services.AddHostedService(sp => sp.GetRequiredService<DelayedStartupManager>());
        services.AddSingleton<KasperskyScanService>();
        services.AddSingleton<SnapshotManager>();
        services.AddSingleton<StartupMonitor.Service.Services.BootTime.BootTimeService>();
        services.AddSingleton<StartupMonitor.Service.Services.Update.GitHubUpdateService>();
        services.AddHostedService<WmiSubscriptionWatcher>();
        services.AddHostedService<PipeServer>();
        services.AddHostedService<EventPipeServer>();
    }
}
