/*
 * Owns the service's shared settings, profiles, license and update schedule. Under the settings
 * lock, the constructor creates the profile manager and the service folders, loads the active
 * license and normalises the settings. It then starts the update manager unscheduled and applies
 * the stored schedule. Reading, reloading and writing settings all go through _settingsLock, so
 * normalisation and saves do not interleave, while profile calls pass straight to the profile
 * manager. The host service calls the lifecycle methods on stop, shutdown, suspend and resume.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ZaltaVan.App.Service.Feedback;
using ZaltaVan.App.Service.Licensing;
using ZaltaVan.App.Service.Update;
using ZaltaVan.Connect.Service.Properties;
using ZaltaVan.Core;
using ZaltaVan.Core.Native;

namespace ZaltaVan.App.Service;

public sealed class ZaltaVanAppService
{
    private readonly ILogger _logger;
    private readonly ZaltaVanProfileManager _profileManager;
    private FeedbackManager _feedbackManager = null;
    private readonly Lock _settingsLock = new Lock();
    private readonly UpdateManager _updateManager;

    internal LicenseManager LicenseManager { get; }

    public ZaltaVanAppService(ILoggerFactory loggerFactory)
    {
        // The logger uses the gRPC handler's category, so these entries appear under that name.
        _logger = loggerFactory.CreateLogger<Grpc.ZaltaVanConnectAppGrpc>();

        using var scope = _settingsLock.EnterScope();

        _profileManager = new ZaltaVanProfileManager(ApplicationEx.AppProfilesFolderPath);
        // Throws if any folder cannot be created, which fails construction before the license is
        // loaded.
        BuildDirectoryStructure();
        LicenseManager = new LicenseManager(ApplicationEx.SvcLicenseFolderPath, Settings.Default.ActiveLicenseID);
        AdjustConfigParametersLocked();

        // Created unscheduled, so a schedule that SetSchedule refuses still lets the service start.
        _updateManager = new UpdateManager(Settings.Default.LastUpdateCheck, UpdateSchedule.Never, Settings.Default.InstanceID.ToString());
        ApplyUpdateScheduleLocked();
    }

    /// <summary>
    /// Caller must hold _settingsLock. SetSchedule ignores an unchanged schedule; one it refuses is
    /// logged and leaves checks unscheduled.
    /// </summary>
    private void ApplyUpdateScheduleLocked()
    {
        var s = Settings.Default;
        // When auto-update is disabled, Never is used whatever schedule is stored. Otherwise the
        // stored number is cast without checking, and SetSchedule decides whether it is supported.
        var schedule = s.AutoUpdate ? (UpdateSchedule)s.UpdateCheckSchedule : UpdateSchedule.Never;
        try
        {
            _updateManager.SetSchedule(schedule);
        }
        catch (ArgumentOutOfRangeException e)
        {
            Nlog.CommonLoggers.AppLogger.Error($"Unsupported update check schedule {schedule}: {e.Message}");
        }
    }

    private static void AdjustConfigParametersLocked()
    {
        // Changes go to Settings.Default in memory only. Nothing here calls Save, so they are
        // stored only if a later WriteSettings saves them.
        var s = Settings.Default;
        // Only 0, 10, 30, 60 and 120 are kept; 45, for example, is reset to 0.
        if (s.ConnectionTimeout != 0 && s.ConnectionTimeout != 10 && s.ConnectionTimeout != 30 && s.ConnectionTimeout != 60 && s.ConnectionTimeout != 120)
            s.ConnectionTimeout = 0;

        if (!string.IsNullOrEmpty(s.Id))
        {
            // These defaults apply only when Id is non-empty; with an empty Id, an empty Ip or Ib
            // stays empty.
            if (string.IsNullOrEmpty(s.Ip))
                s.Ip = "quic";

            if (string.IsNullOrEmpty(s.Ib))
                s.Ib = "chrome";
        }

        // The allowed values are 0, 1, 2, 4, 255 and -1; a value of 3 becomes 0.
        if (s.LogLevel != 0
            && s.LogLevel != 1
            && s.LogLevel != 2
            && s.LogLevel != 4
            && s.LogLevel != 255
            && s.LogLevel != -1)
            s.LogLevel = 0;

        // Caps only the upper end: 5000 becomes 1000, while a negative limit is left as it is.
        if (s.LogLimit > 1000)
            s.LogLimit = 1000;

        // An empty list is replaced with all IPv4 and IPv6 addresses.
        if (string.IsNullOrEmpty(s.AllowedIPs))
            s.AllowedIPs = "0.0.0.0/0,::/0";
    }

    private static void BuildDirectoryStructure()
    {
        List<string> dirs =
        [
            ApplicationEx.SvcConfigFolderPath,
            ApplicationEx.SvcProfilesFolderPath,
            ApplicationEx.SvcLogsFolderPath,
            ApplicationEx.SvcDumpFolderPath,
            ApplicationEx.SvcLicenseFolderPath,
            ApplicationEx.AppUpdateFolderPath
        ];

        foreach (var dir in dirs)
        {
            try
            {
                Directory.CreateDirectory(dir);
            }
            catch (Exception ce)
            {
                Nlog.CommonLoggers.AppLogger.Error($"Failed to create directory {dir} " +
                                                   $"error={ce.Message}");
                throw;
            }
        }
    }

    private void EncryptDecryptProfiles(bool encrypt)
    {

    }

    /// <summary>
    /// Shutdown cleanup
    /// </summary>
    public void Shutdown()
    {
        Nlog.CommonLoggers.AppLogger.Info("[ZaltaVanAppService] Shutdown called");
    }

    /// <summary>
    /// Handles system shutdown
    /// </summary>
    public void OnSystemShutdown()
    {
        Nlog.CommonLoggers.AppLogger.Info("[ZaltaVanAppService] System shutdown detected");
    }

    /// <summary>
    /// Handles system resume from sleep/hibernation
    /// </summary>
    public void OnSystemResume()
    {
        Nlog.CommonLoggers.AppLogger.Info("[ZaltaVanAppService] System resumed from sleep/hibernation");
    }

    /// <summary>
    /// Handles system suspend (sleep/hibernation)
    /// </summary>
    public void OnSystemSuspend()
    {
        Nlog.CommonLoggers.AppLogger.Info("[ZaltaVanAppService] System is suspending");
    }

    public List<string> Profiles
    {
        get
        {
            // Each read calls Load first, so every access repeats that work.
            _profileManager.Load();
            return _profileManager.Profiles;
        }
    }
    
    public string LoadProfileToString(string profileName)
    {
        return _profileManager.LoadProfileToString(profileName);
    }

    public void SaveProfileFromString(string profileName, string profileBody)
    {
        // Parses the body first and saves the parsed profile, not the raw text.
        var profile = _profileManager.LoadProfileFromString(profileName, profileBody);
        _profileManager.SaveProfileToFile(profile);
    }

    public void RemoveProfile(string profileName)
    {
        _profileManager.RemoveProfile(profileName);
    }

    public void DuplicateProfile(string profileName)
    {
        _profileManager.DuplicateProfile(profileName);
    }

    public void ImportProfile(string profileName, string profileBody)
    {
        _profileManager.ImportProfileFromString(profileName, profileBody);
    }

    public void RenameProfile(string profileName, string newName)
    {
        _profileManager.RenameProfile(profileName, newName);
    }

    public FeedbackManager GetFeedbackManager()
    {
        // Created on first use and reused until ReleaseFeedbackManager drops it; the next call
        // then creates a new one.
        return _feedbackManager ??= new FeedbackManager();
    }

    public void ReleaseFeedbackManager()
    {
        _feedbackManager = null;
    }

    public void ReloadAndUpdateConfig()
    {
        using (_settingsLock.EnterScope())
        {
            Settings.Default.Reload();
            AdjustConfigParametersLocked();
            // Unlike ReadSettings, this also reapplies the update schedule after the reload.
            ApplyUpdateScheduleLocked();
        }
    }

    internal Settings ReadSettings()
    {
        using var scope = _settingsLock.EnterScope();
        // Reload drops any unsaved changes in memory, so the adjustments are made again.
        Settings.Default.Reload();
        AdjustConfigParametersLocked();
        // Returns the shared Settings.Default instance, which the caller reads after the lock has
        // been released.
        return Settings.Default;
    }

    internal void WriteSettings(Action<Settings> apply)
    {
        using var scope = _settingsLock.EnterScope();
        // The callback runs under the lock, and Save then writes whatever it changed together with
        // any adjustments held in memory.
        apply(Settings.Default);
        Settings.Default.Save();
    }
}
