/*
 * Enumerates four directory kinds, numbered from zero in declaration order.
 */
namespace ZaltaVan.App.Service.Feedback
{
    public enum DumpDirectoryType
    {
        DumpDirectoryLogs = 0,
        DumpAppDirectoryLogs,
        DumpDirectoryCrashDumps,
        DumpDirectoryInstallerLogs
    }
}
