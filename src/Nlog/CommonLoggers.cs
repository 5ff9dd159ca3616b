/*
 * Configures NLog on first use of the class: the static constructor starts a background log
 * cleanup loop, creates the logs folder, publishes its path as a global context value and loads
 * the configuration embedded in the entry assembly. Shutdown cancels the loop and waits for it.
 */
using NLog;
using NLog.Config;
using ZaltaVan.Core.Native;

namespace ZaltaVan.App.Service.Nlog;

internal static class CommonLoggers
{
    public static ILogger AppLogger { get; private set; }

    private static readonly CancellationTokenSource LogsCleanupCts = new();
    private static readonly Task LogsCleanupTask;
    private static readonly ISetupBuilder NlogBuilder;

    static CommonLoggers()
    {
        LogsCleanupTask = Task.Run(() =>
        {
            CleanupLogs(LogsCleanupCts.Token);
        });

        var logsPath = ApplicationEx.SvcLogsFolderPath;

        if (!Directory.Exists(logsPath))
        {
            Directory.CreateDirectory(logsPath);
        }
        
        // Set before the configuration loads, so anything in it reading logsBasePath gets this
        // folder.
        GlobalDiagnosticsContext.Set(@"logsBasePath", logsPath);
        var assembly = System.Reflection.Assembly.GetEntryAssembly() ?? System.Reflection.Assembly.GetExecutingAssembly();
        NlogBuilder = NLog.LogManager.Setup().LoadConfigurationFromAssemblyResource(assembly, @"NLog.config");

        AppLogger = NlogBuilder.GetLogger(@"APP");
    }
    
    private static void CleanupLogs(CancellationToken cancellationToken)
    {
        var folderPath = ApplicationEx.SvcLogsFolderPath;

        var directory = new DirectoryInfo(folderPath);
        // Each pass waits 30 minutes first and the loop exits once cancellation signals the
        // handle.
        while (!cancellationToken.WaitHandle.WaitOne(TimeSpan.FromMinutes(30)))
        {
            // Keeps the 30 newest top-level .log files by creation time; with 35 files, the 5
            // oldest are deleted.
            var filesToDelete = directory.EnumerateFiles(@"*.log", SearchOption.TopDirectoryOnly)
                .OrderByDescending(x => x.CreationTime).Skip(30).ToArray();
            foreach (var fileInfo in filesToDelete)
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

    public static void Shutdown()
    {
        LogsCleanupCts.Cancel();

        try
        {
            LogsCleanupTask.Wait();
        }
        catch (AggregateException ex) when (ex.InnerExceptions.All(e => e is OperationCanceledException))
        {
            // just suppress a operation cancel exception 
        }
    }
}
