using ZaltaVan.Core.Native;

namespace ZaltaVan.App.Service.CrashDump;

internal static class CrashDumpManager
{
    private const int MaxDumpFiles = 30;

    /// <summary>
    /// Keeps the newest dump files in SvcDumpFolderPath by creation time, as CommonLoggers does for
    /// logs; a file that cannot be deleted is left for the next start.
    /// </summary>
    public static void CleanupOldDumps()
    {
        var directory = new DirectoryInfo(ApplicationEx.SvcDumpFolderPath);
        if (!directory.Exists)
        {
            return;
        }

        foreach (var fileInfo in directory.EnumerateFiles(@"*.dmp", SearchOption.TopDirectoryOnly)
                     .OrderByDescending(x => x.CreationTime).Skip(MaxDumpFiles).ToArray())
        {
            try
            {
                fileInfo.Delete();
            }
            catch
            {
                // ignored
            }
        }
    }
}
