/*
 * Starts a downloaded installer with passive, no-UI arguments that also pass the app data folder.
 * It reports only whether the process could be started, not whether the install succeeded.
 */
using System;
using System.Diagnostics;
using ZaltaVan.App.Service.Nlog;
using ZaltaVan.Core.Native;

namespace ZaltaVan.App.Service.Update;

public static class UpdateInstaller
{
    public static bool InstallUpdate(string updateFile)
    {
        var success = false;

        CommonLoggers.AppLogger.Info("Launching update " + updateFile + " /passive StartApp=1 InstallDotnetCheckbox=0 DisplayMsiUI=0");
        string arguments = $"/passive StartApp=1 InstallDotnetCheckbox=0 DisplayMsiUI=0 MyLocalAppDataFolder=\"{ApplicationEx.AppdataFolderPath}\"";
        try
        {
            // Process.Start can return null when no new process is created, hence the
            // null-conditional Dispose; the installer is never waited on.
            Process.Start(updateFile, arguments)?.Dispose();
            success = true;
        }
        catch (Exception ex)
        {
            CommonLoggers.AppLogger.Error("Failed to launch installer " + updateFile + ", error=" + ex.Message);
        }

        return success;
    }
}
