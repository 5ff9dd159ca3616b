/*
 * Starts a Windows service process: it installs global exception logging, loads portable settings,
 * makes sure the config folder exists and logs every setting. It then builds a generic host that
 * runs WindowsBackgroundService and shares one ZaltaVanAppService. The steps run in a fixed order:
 * settings must be loaded before anything reads Settings.Default, and the host is built only after
 * the ServiceController assembly load attempts end. Whether the host stops normally or with an
 * exception, Main releases Sentry and shuts down logging last, so the final log lines are still
 * written.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using NLog;
using ZaltaVan.App.Service;
using ZaltaVan.App.Service.CrashDump;
using ZaltaVan.App.Service.Nlog;
using static ZaltaVan.App.Service.Nlog.CommonLoggers;
using ZaltaVan.App.Service.PortableSettings;
using ZaltaVan.App.Service.Sentry;
using ZaltaVan.Connect.Service.Properties;
using ZaltaVan.Core.Native;

internal class Program
{
    private static void Main(string[] args)
    {
        ApplicationEx.IsWindowsService = true;
        ApplicationEx.InternalName = "APPService";

        // Global exception handlers — installed before anything else so that even the
        // service creation itself is covered.
        TaskScheduler.UnobservedTaskException += (_, o) =>
        {
            AppLogger.Error($"Unobserved task exception: {o.Exception}");
            // Marking the exception observed stops the runtime's unobserved-task policy from
            // escalating it, so a faulted, never-awaited task is logged instead of ending the
            // process.
            o.SetObserved();
        };

        // This handler cannot keep the process alive when IsTerminating is true. It only records
        // the failure.
        AppDomain.CurrentDomain.UnhandledException += (_, p) =>
        {
            // ExceptionObject may be an object that is not an Exception, so the cast can yield
            // null; the message then reads "Unknown" and the details line is skipped.
            var ex = p.ExceptionObject as Exception;
            AppLogger.Error($"Unhandled AppDomain exception (IsTerminating={p.IsTerminating}): {ex?.Message ?? "Unknown"}");
            if (ex != null)
                AppLogger.Error($"Exception details: {ex}");
        };

        // The provider's static options are all set before ApplyProvider and Reload, so values are
        // loaded from the named file in the config folder and not from the default location.
        PortableSettingsProviderBase.AllRoaming = true;
        PortableSettingsProviderBase.LegacyFormat = false;
        PortableSettingsProvider.SettingsFileName = "zaltavan.config";
        PortableSettingsProviderBase.SettingsDirectory = ApplicationEx.AppConfigFolderPath;
        PortableSettingsProvider.ApplyProvider(Settings.Default);
        Settings.Default.Reload();

        // instance id initialisation
        if (Settings.Default.InstanceID == Guid.Empty)
        {
            Settings.Default.InstanceID = Guid.NewGuid();
            Settings.Default.Save();
        }

        AppLogger.Info("Starting ZaltaVan Secure Connect APP Service v=" + ApplicationEx.AppVersionString);


        var appConfigFolder = ApplicationEx.AppConfigFolderPath;
        // A failure to create the folder is logged and rethrown, which ends Main before the host
        // is built.
        if (!Directory.Exists(appConfigFolder))
        {
            AppLogger.Info($"Creating appconfig folder {appConfigFolder}");
            try
            {
                Directory.CreateDirectory(appConfigFolder);
            }
            catch (Exception exception)
            {
                AppLogger.Error($"Failed to create directory {appConfigFolder} " +
                                $"error={exception.Message}");
                throw;
            }
        }

        CrashDumpManager.CleanupOldDumps();

        // The whole configuration is logged at each start, before Sentry and the host exist, so
        // the log shows exactly what this run started with.
        AppLogger.Info($"Config dump:");
        AppLogger.Info($"AutoConnect={Settings.Default.AutoConnect}");
        AppLogger.Info($"ActiveConfig={Settings.Default.ActiveConfig}");
        AppLogger.Info($"VirtualAdapterMode={Settings.Default.VirtualAdapterMode}");
        AppLogger.Info($"ProfileDirectory={Settings.Default.ProfileDirectory}");
        AppLogger.Info($"ConnectionTimeout={Settings.Default.ConnectionTimeout}");
        AppLogger.Info($"AutoUpdate={Settings.Default.AutoUpdate}");
        AppLogger.Info($"LogLevel={Settings.Default.LogLevel}");
        AppLogger.Info($"Reconnect={Settings.Default.Reconnect}");
        AppLogger.Info($"LastUpdateCheck={Settings.Default.LastUpdateCheck}");
        AppLogger.Info($"InstanceID={Settings.Default.InstanceID}");
        AppLogger.Info($"UpdateCheckSchedule={Settings.Default.UpdateCheckSchedule}");
        AppLogger.Info($"EnableJunkPackets={Settings.Default.EnableJunkPackets}");
        AppLogger.Info($"OverrideJunkPacketsSettings={Settings.Default.OverrideJunkPacketsSettings}");
        AppLogger.Info($"Jc={Settings.Default.Jc}");
        AppLogger.Info($"Jd={Settings.Default.Jd}");
        AppLogger.Info($"Jmin={Settings.Default.Jmin}");
        AppLogger.Info($"Jmax={Settings.Default.Jmax}");
        AppLogger.Info($"TCPSocketTermination={Settings.Default.TCPSocketTermination}");
        AppLogger.Info($"BypassLanTraffic={Settings.Default.BypassLanTraffic}");
        AppLogger.Info($"LogLimit={Settings.Default.LogLimit}");
        AppLogger.Info($"ConfigVersion={Settings.Default.ConfigVersion}");
        AppLogger.Info($"EnableSplitTunnelingGlobally={Settings.Default.EnableSplitTunnelingGlobally}");
        AppLogger.Info($"AllowedIPs={Settings.Default.AllowedIPs}");
        AppLogger.Info($"DisallowedIPs={Settings.Default.DisallowedIPs}");
        AppLogger.Info($"AllowedApps={Settings.Default.AllowedApps}");
        AppLogger.Info($"DisallowedApps={Settings.Default.DisallowedApps}");
        AppLogger.Info($"OverrideSplitTunnelingSettings={Settings.Default.OverrideSplitTunnelingSettings}");
        AppLogger.Info($"ActiveLicenseID={Settings.Default.ActiveLicenseID}");
        AppLogger.Info($"Id={Settings.Default.Id}");
        AppLogger.Info($"Ip={Settings.Default.Ip}");
        AppLogger.Info($"Ib={Settings.Default.Ib}");
        AppLogger.Info($"EnableAnalytics={Settings.Default.EnableAnalytics}");
        AppLogger.Info($"DisableGettingExternalIp={Settings.Default.DisableGettingExternalIp}");
        AppLogger.Info($"EncryptProfiles={Settings.Default.EncryptProfiles}");
        AppLogger.Info($"EnableKillSwitch={Settings.Default.EnableKillSwitch}");
        AppLogger.Info($"KillSwitchPreserveLock={Settings.Default.KillSwitchPreserveLock}");
        AppLogger.Info($"ProhibitProfileReading={Settings.Default.ProhibitProfileReading}");
        AppLogger.Info($"ProhibitProfileSaving={Settings.Default.ProhibitProfileSaving}");
        AppLogger.Info($"ProhibitProfileListing={Settings.Default.ProhibitProfileListing}");
        AppLogger.Info($"ProhibitProfileImport={Settings.Default.ProhibitProfileImport}");
        AppLogger.Info($"ProhibitProfileExport={Settings.Default.ProhibitProfileExport}");
        AppLogger.Info($"ProhibitConnectDisconnect={Settings.Default.ProhibitConnectDisconnect}");
        AppLogger.Info($"ProhibitProfileDeletion={Settings.Default.ProhibitProfileDeletion}");
        AppLogger.Info($"ProhibitProfileDuplication={Settings.Default.ProhibitProfileDuplication}");
        AppLogger.Info($"ProhibitProfileRenaming={Settings.Default.ProhibitProfileRenaming}");
        AppLogger.Info($"ProhibitFeedback={Settings.Default.ProhibitFeedback}");
        AppLogger.Info($"DisableLogsCollection={Settings.Default.DisableLogsCollection}");
        AppLogger.Info($"ProhibitConfigUpdate={Settings.Default.ProhibitConfigUpdate}");
        AppLogger.Info($"ProhibitLicenseList={Settings.Default.ProhibitLicenseList}");
        AppLogger.Info($"ProhibitLicenseExport={Settings.Default.ProhibitLicenseExport}");
        AppLogger.Info($"ProhibitLicenseImport={Settings.Default.ProhibitLicenseImport}");
        AppLogger.Info($"ProhibitLicenseDeletion={Settings.Default.ProhibitLicenseDeletion}");
        AppLogger.Info($"ProhibitLicenseSetActive={Settings.Default.ProhibitLicenseSetActive}");

        SentrySupport.InitSentrySupport();
        // Init runs unconditionally; the EnableAnalytics setting then decides whether Sentry
        // reporting is active.
        SentrySupport.IsEnabled = Settings.Default.EnableAnalytics;

        var host = Host
            .CreateDefaultBuilder(args)
            .UseWindowsService(options =>
            {
                options.ServiceName = "ZaltaVan Secure Connect App Service";
            })
            .ConfigureAppConfiguration((_, config) =>
            {
                // drop the JSON configuration sources - the settings defined in the .config file are used only
                for (var i = config.Sources.Count - 1; i >= 0; i--)
                {
                    if (config.Sources[i] is JsonConfigurationSource)
                        config.Sources.RemoveAt(i);
                }
            })
            .ConfigureServices((hostContext, services) =>
            {
                services.Configure<HostOptions>(options =>
                {
                    // The host waits up to 120 seconds for hosted services to finish stopping
                    // before it gives up on shutdown.
                    options.ShutdownTimeout = TimeSpan.FromSeconds(120);
                });

                // As a singleton, one ZaltaVanAppService instance is shared by every consumer that
                // resolves it from the container.
                services.AddSingleton<ZaltaVanAppService>();
                services.Configure<ConsoleLifetimeOptions>(options =>
                {
                    options.SuppressStatusMessages = true;
                });
                services.AddHostedService<WindowsBackgroundService>();
            });
        // pre-load service controller to make sure it's already in memory
        const int maxWaitForAssemblyInSeconds = 5;

        // Attempts 1 to 4 catch FileNotFoundException, wait 3 seconds and retry. That adds up to
        // at most 12 seconds of waiting. On attempt 5 the filter is false, so a missing assembly
        // throws out of Main. Any other load exception escapes on the first attempt. A successful
        // load breaks out of the loop.
        for (int i = 1; i <= maxWaitForAssemblyInSeconds; i++)
        {
            const string assemblyName = "System.ServiceProcess.ServiceController";
            try
            {
                Assembly.Load(assemblyName);
            }
            catch (FileNotFoundException) when (i < maxWaitForAssemblyInSeconds)
            {
                // the assembly might not be deployed yet, wait and retry
                AppLogger.Warn($"Assembly not found, waiting for MSI deployment (attempt {i}/{maxWaitForAssemblyInSeconds}): {assemblyName}");
                Thread.Sleep(3000);
                continue;
            }
            break;
        }
        var appHost = host.Build();

        // Log host lifetime options (with null check)
        var hostOptions = appHost.Services.GetService<IOptions<HostOptions>>();
        if (hostOptions != null)
        {
            AppLogger.Info($"Host ShutdownTimeout configured: {hostOptions.Value.ShutdownTimeout.TotalSeconds} seconds");
        }

        try
        {
            // Run blocks until the host stops, for example when the service is stopped or the
            // stop-timeout window runs out.
            appHost.Run();
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("Stopped without starting"))
        {
            // Log this specific error but don't propagate it
            AppLogger.Error("Service failed during startup/shutdown cycle: " + ex.Message);
        }

        catch (Exception e)
        {
            // Catch-all for other exceptions
            AppLogger.Error($"Service terminated with error: {e}");
        }

        SentrySupport.ReleaseSentry();
        AppLogger.Info($"The service is exiting");
        // Logging is shut down last, after the exit message, so buffered entries are flushed
        // before the process ends.
        CommonLoggers.Shutdown();
    }
}
