/*
 * Holds the product's fixed name, the version of the assembly that contains this class and two
 * values set at start-up. Every data folder is derived from one root: the App folders sit directly
 * under it, and the Svc folders sit under its Service subfolder.
 */
using System.Reflection;

namespace ZaltaVan.Core.Native;

/// <summary>
/// Product identity and the data folders, all under LocalApplicationData/ZaltaVan (on Linux
/// $XDG_DATA_HOME or ~/.local/share); the paths are computed on each read.
/// </summary>
public static class ApplicationEx
{
    public const string ProductName = "ZaltaVan Secure Connect";

    public static bool IsWindowsService { get; set; }

    public static string InternalName { get; set; } = string.Empty;

    /// <summary>
    /// Read from the assembly holding this class, so it is this library's version even when another
    /// assembly is the entry program.
    /// </summary>
    public static Version AppVersion => typeof(ApplicationEx).Assembly.GetName().Version!;

    public static string AppVersionString => AppVersion.ToString();

    /// <summary>
    /// DoNotVerify returns the path even when the folder does not exist, and nothing here creates
    /// it; callers such as LicenseStore create folders before writing.
    /// </summary>
    public static string AppdataFolderPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.DoNotVerify), "ZaltaVan");

    public static string AppConfigFolderPath => Path.Combine(AppdataFolderPath, "Config");

    public static string AppProfilesFolderPath => Path.Combine(AppdataFolderPath, "Profiles");

    public static string AppUpdateFolderPath => Path.Combine(AppdataFolderPath, "Update");

    private static string SvcFolderPath => Path.Combine(AppdataFolderPath, "Service");

    public static string SvcConfigFolderPath => Path.Combine(SvcFolderPath, "Config");

    public static string SvcProfilesFolderPath => Path.Combine(SvcFolderPath, "Profiles");

    public static string SvcLogsFolderPath => Path.Combine(SvcFolderPath, "Logs");

    public static string SvcDumpFolderPath => Path.Combine(SvcFolderPath, "Dumps");

    public static string SvcLicenseFolderPath => Path.Combine(SvcFolderPath, "Licenses");
}
