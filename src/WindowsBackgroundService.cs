/*
 * Runs as a Windows hosted service that serves the app's gRPC API over an ACL-restricted named
 * pipe and relays host stop, system sleep and system wake to ZaltaVanAppService. StartAsync starts
 * the base loop, registers the stopping callback, then builds and starts the pipe server; a
 * failure there is written to the event log and rethrown so that the host does not start.
 * ExecuteAsync only idles in five-second steps until the stopping token fires or OnShutdown sets
 * _shutdownRequested. StopAsync removes the power subscription, kills the pipe server and calls
 * the app service's Shutdown before letting the base class stop the loop.
 */
using Google.Protobuf;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using ZaltaVan.App.Service.Grpc;
using ZaltaVan.Core.External.GrpcDotNetNamedPipes;
using ZaltaVanGrpcAPI;

namespace ZaltaVan.App.Service;

/// <summary>
/// Hosts the local named-pipe gRPC endpoint for the desktop app and forwards host stop, sleep and
/// wake to ZaltaVanAppService.
/// </summary>
public sealed class WindowsBackgroundService : BackgroundService
{
    /// <summary>
    /// Static handle used by the static power-event handler, because SystemEvents is process-wide.
    /// The constructor sets it and StopAsync clears it, so later events are dropped.
    /// </summary>
    private static WindowsBackgroundService _this;
    private readonly ILogger<WindowsBackgroundService> _logger;
    private readonly IHostApplicationLifetime _lifetime;
    /// <summary>
    /// Set by OnShutdown once the app service's shutdown handling returns; ExecuteAsync polls it.
    /// </summary>
    private bool _shutdownRequested = false;
    private readonly ZaltaVanAppService _appService;
    private NamedPipeServer _appServer;

    public WindowsBackgroundService(IHostApplicationLifetime lifetime, ZaltaVanAppService appService, ILogger<WindowsBackgroundService> logger)
    {
        _this = this;
        _appService = appService;
        _logger = logger;
        _lifetime = lifetime;

        // Subscribe to PowerModeChanged event for sleep/wake detection
        try
        {
            // If subscribing fails, the failure is logged and the service still starts, only
            // without sleep and wake handling.
            SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
            Nlog.CommonLoggers.AppLogger.Info("Successfully subscribed to PowerModeChanged event");
        }
        catch (Exception ex)
        {
            Nlog.CommonLoggers.AppLogger.Warn($"Failed to subscribe to SystemEvents.PowerModeChanged: {ex.Message}");
        }
    }

    /// <summary>
    /// Builds the pipe ACL: ordinary users may read and write but get no FullControl, so they cannot
    /// open their own instances of the pipe or change its permissions; Creator Owner and Local System
    /// get full control.
    /// </summary>
    private static PipeSecurity CreateSystemIoPipeSecurity()
    {
        // Rules are only ever allowed, never denied. Any account not matched by one of the three
        // SIDs gets no access at all.
        var pipeSecurity = new PipeSecurity();
        SecurityIdentifier si;

        // Allow members of the built-in Users group to read and write the pipe.
        si = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
        pipeSecurity.AddAccessRule(new PipeAccessRule(si,
            PipeAccessRights.ReadData |
            PipeAccessRights.WriteData |
            PipeAccessRights.ReadExtendedAttributes |
            PipeAccessRights.WriteExtendedAttributes |
            PipeAccessRights.ReadAttributes |
            PipeAccessRights.WriteAttributes |
            PipeAccessRights.ReadPermissions,
            AccessControlType.Allow));

        // Allow members of the Creator Owner group to create and use the pipe.
        si = new SecurityIdentifier(WellKnownSidType.CreatorOwnerSid, null);
        pipeSecurity.AddAccessRule(new PipeAccessRule(si,
            PipeAccessRights.FullControl,
            AccessControlType.Allow));

        // Allow the Local System account to create and use the pipe.
        si = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        pipeSecurity.AddAccessRule(new PipeAccessRule(si,
            PipeAccessRights.FullControl,
            AccessControlType.Allow));

        return pipeSecurity;
    }

    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        Nlog.CommonLoggers.AppLogger.Info("WindowsBackgroundService entering StartAsync");

        try
        {
            // Call base implementation to start ExecuteAsync
            await base.StartAsync(cancellationToken);

            // Register for the host stopping event (service stop and system shutdown)
            Nlog.CommonLoggers.AppLogger.Info("WindowsBackgroundService: Registering ApplicationStopping callback (this handles system shutdown)");
            _lifetime.ApplicationStopping.Register(OnShutdown);

            // Start the named pipe server for GRPC communication
            Nlog.CommonLoggers.AppLogger.Info("WindowsBackgroundService: Initializing named pipe server");
            try
            {
                var options = new NamedPipeServerOptions
                {
                    PipeSecurity = OperatingSystem.IsWindows() ? CreateSystemIoPipeSecurity() : null
                };

                // Clients must connect to the pipe named ZaltaVanApp. The gRPC handlers receive
                // the shared app service and logger.
                _appServer = new NamedPipeServer("ZaltaVanApp", options);
                ZaltaVanGrpcApp.BindService(_appServer.ServiceBinder, new ZaltaVanConnectAppGrpc(_appService, _logger));
                _appServer.Start();
                Nlog.CommonLoggers.AppLogger.Info("WindowsBackgroundService: Named pipe server started successfully");
            }
            catch (Exception ex)
            {
                Nlog.CommonLoggers.AppLogger.Error($"WindowsBackgroundService: Failed to start named pipe server: {ex.Message}");
                Nlog.CommonLoggers.AppLogger.Error($"WindowsBackgroundService: Exception details: {ex}");

                // Clean up on failure
                try { _appServer?.Kill(); } catch { }
                _appServer = null;
                // Rethrown so the outer catch writes the event log entry and StartAsync fails.
                throw;
            }
        }
        catch (Exception ex)
        {
            Nlog.CommonLoggers.AppLogger.Error($"WindowsBackgroundService: StartAsync failed: {ex.Message}");

            // Log to Windows Event Log as well
            try
            {
                // WriteEntry throws if the event source cannot be used; that failure is swallowed
                // so the original exception still propagates.
                EventLog.WriteEntry(
                    "ZaltaVanConnect",
                    $"Service startup failed: {ex.Message}\nDetails: {ex}",
                    EventLogEntryType.Error);
            }
            catch { }

            // When StartAsync fails, the host does not start.
            throw;
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        Nlog.CommonLoggers.AppLogger.Info("WindowsBackgroundService entering StopAsync");

        // Unsubscribe from PowerModeChanged event
        try
        {
            SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
        }
        catch (Exception ex)
        {
            Nlog.CommonLoggers.AppLogger.Error($"WindowsBackgroundService: Error unsubscribing from PowerModeChanged: {ex.Message}");
        }
        // Cleared after unsubscribing, so a power event already in flight finds no instance.
        _this = null;

        // Stop the named pipe server
        if (_appServer != null)
        {
            // Each shutdown step has its own try, so a failure here still lets the app service
            // shut down and the base loop stop.
            try
            {
                _appServer.Kill();
                Nlog.CommonLoggers.AppLogger.Info("WindowsBackgroundService: Named pipe server stopped");
            }
            catch (Exception ex)
            {
                Nlog.CommonLoggers.AppLogger.Error($"WindowsBackgroundService: Error stopping named pipe server: {ex.Message}");
            }
        }

        // Perform app service shutdown cleanup
        try
        {
            _appService.Shutdown();
            Nlog.CommonLoggers.AppLogger.Info("WindowsBackgroundService: App service shutdown completed");
        }
        catch (Exception ex)
        {
            Nlog.CommonLoggers.AppLogger.Error($"WindowsBackgroundService: Error during app service shutdown: {ex.Message}");
        }

        // Call base implementation
        try
        {
            // Cancels stoppingToken, then waits for ExecuteAsync to finish or for
            // cancellationToken to fire.
            await base.StopAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            Nlog.CommonLoggers.AppLogger.Error($"WindowsBackgroundService: Error in base.StopAsync: {ex.Message}");
        }

        Nlog.CommonLoggers.AppLogger.Info("WindowsBackgroundService: StopAsync completed");
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        Nlog.CommonLoggers.AppLogger.Info("WindowsBackgroundService entering ExecuteAsync");

        stoppingToken.Register(() => Nlog.CommonLoggers.AppLogger.Info("StoppingToken fired"));

        // A second registration that only logs; OnShutdown is registered separately in StartAsync.
        _lifetime.ApplicationStopping.Register(() => Nlog.CommonLoggers.AppLogger.Info("Host is stopping"));

        try
        {
            // An idle loop: the work runs in the pipe server, and this loop only keeps
            // ExecuteAsync alive until the stopping token or _shutdownRequested ends it.
            while (!stoppingToken.IsCancellationRequested)
            {
                if (_shutdownRequested)
                {
                    // Thrown into the catch below so that both ways of exiting log the same
                    // message.
                    throw new OperationCanceledException();
                }

                // When the token fires mid-wait, Task.Delay throws TaskCanceledException, which is
                // an OperationCanceledException, so that path also lands in the first catch.
                await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
            }

            Nlog.CommonLoggers.AppLogger.Info("WindowsBackgroundService exiting ExecuteAsync");
        }
        catch (OperationCanceledException)
        {
            Nlog.CommonLoggers.AppLogger.Info("WindowsBackgroundService OperationCanceledException, exiting ExecuteAsync");
        }
        catch (Exception ex)
        {
            Nlog.CommonLoggers.AppLogger.Error("[WindowsBackgroundService.ExecuteAsync] exception " + ex.Message);
            _logger.LogError(ex, "{Message}", ex.Message);
            // Any other failure ends the whole process with exit code 1, not just this loop.
            Environment.Exit(1);
        }
    }

    /// <summary>
    /// The host fires ApplicationStopping before it stops hosted services, so this runs ahead of
    /// StopAsync.
    /// </summary>
    private void OnShutdown()
    {
        Nlog.CommonLoggers.AppLogger.Info("[SHUTDOWN] Service shutdown requested (ApplicationStopping triggered)");
        Nlog.CommonLoggers.AppLogger.Info("[SHUTDOWN] This handles: sc stop, system shutdown, system restart, and logoff");
        Nlog.CommonLoggers.AppLogger.Info("[SHUTDOWN] Calling OnSystemShutdown to perform graceful shutdown");

        // Call system shutdown handler - this will block until shutdown completes
        _appService.OnSystemShutdown();

        // Set only after OnSystemShutdown returns, so the flag never ends the loop before that
        // handler has finished.
        _shutdownRequested = true;

        Nlog.CommonLoggers.AppLogger.Info("[SHUTDOWN] OnShutdown completed");
    }

    /// <summary>
    /// Handles Windows power mode changes (sleep/wake)
    /// </summary>
    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        Nlog.CommonLoggers.AppLogger.Info($"Power mode changed: {e.Mode}");

        // Only Resume and Suspend are acted on. Other modes, such as StatusChange, are logged
        // above and otherwise ignored.
        switch (e.Mode)
        {
            case PowerModes.Resume:
                Nlog.CommonLoggers.AppLogger.Info("System resumed from sleep/hibernation");
                _appService.OnSystemResume();
                break;
            case PowerModes.Suspend:
                Nlog.CommonLoggers.AppLogger.Info("System is suspending (sleep/hibernation)");
                _appService.OnSystemSuspend();
                break;
        }
    }

    private static void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        // Does nothing once StopAsync has cleared _this.
        _this?.OnPowerModeChanged(sender, e);
    }
}
