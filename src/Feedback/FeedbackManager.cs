/*
 * Runs two kinds of work through Run: building a zip of logs and crash dumps in the temp folder,
 * and posting a form to the configured feedback address, with that zip attached when asked. Run
 * stops and awaits any earlier operation under the lock, resets the status properties and starts
 * Finish on the thread pool, which sets the matching flag. The build records the archive's path
 * and size, and the send then reads them, so a send can attach only after a build has completed.
 * The copy loop and the upload content write Progress while callers poll it.
 */
using System.IO.Compression;
using System.Net;
using ZaltaVan.Connect.Service.Properties;
using ZaltaVan.Core.Native;
using static ZaltaVan.App.Service.Nlog.CommonLoggers;

namespace ZaltaVan.App.Service.Feedback;

/// <summary>
/// Builds the feedback archive and sends it to the web site, one operation at a time in the
/// background; each ends completed, failed or cancelled.
/// </summary>
public class FeedbackManager
{
    private const string ArchiveName = "ZaltaVanFeedback.zip";

    private readonly Lock _lock = new();
    /// <summary>
    /// Replaced by each Run, so Cancel always targets the source of the newest operation.
    /// </summary>
    private CancellationTokenSource _cts = new();
    /// <summary>
    /// Starts as a completed task so that the first Run's Wait returns at once.
    /// </summary>
    private Task _running = Task.CompletedTask;

    public bool IsCompleted { get; private set; }
    public bool IsCancelled { get; private set; }
    public bool IsFailed { get; private set; }
    public int Progress { get; private set; }
    public string ErrorMessage { get; private set; } = string.Empty;

    /// <summary>The archive this manager built; empty until a build completes.</summary>
    public string FeedbackFileName { get; private set; } = string.Empty;

    public long FeedbackFileSize { get; private set; }

    public Task BuildFeedbackAsync(bool includeLogs, bool includeDumps, string appDataDirectory, string appTempDirectory)
    {
        return Run("Build", token => BuildAsync(includeLogs, includeDumps, appDataDirectory, appTempDirectory, token));
    }

    public Task SendFeedbackAsync(string name, string email, string instanceId, string message, bool includeAttachment)
    {
        return Run("Send", token => SendAsync(name, email, instanceId, message, includeAttachment, token));
    }

    public void Cancel()
    {
        AppLogger.Info("[FeedbackManager] Cancel requested");
        _cts.Cancel();
    }

    private Task Run(string operation, Func<CancellationToken, Task> work)
    {
        using (_lock.EnterScope())
        {
            // A new operation replaces a running one, which is stopped first.
            _cts.Cancel();
            // Blocks the calling thread until the earlier operation ends; Finish catches every
            // exception, so this wait does not throw.
            _running.Wait();

            // The local copy pins this run's token, because a later Run may replace _cts while
            // this one is still working.
            var cts = _cts = new CancellationTokenSource();
            IsCompleted = IsCancelled = IsFailed = false;
            Progress = 0;
            ErrorMessage = string.Empty;
            // Task.Run unwraps the async Finish, so the returned task ends only after both the
            // work and the status update have finished.
            return _running = Task.Run(() => Finish(operation, work, cts.Token));
        }
    }

    private async Task Finish(string operation, Func<CancellationToken, Task> work, CancellationToken token)
    {
        try
        {
            AppLogger.Info($"[FeedbackManager] {operation} started");
            await work(token);
            // Also set to 100 here, which covers a build with no files, where the copy loop never
            // runs.
            Progress = 100;
            IsCompleted = true;
            AppLogger.Info($"[FeedbackManager] {operation} completed");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            IsCancelled = true;
            AppLogger.Info($"[FeedbackManager] {operation} cancelled");
        }
        catch (Exception e)
        {
            ErrorMessage = e.Message;
            IsFailed = true;
            AppLogger.Error($"[FeedbackManager] {operation} failed: {e.Message}");
        }
    }

    private async Task BuildAsync(bool includeLogs, bool includeDumps, string appDataDirectory, string appTempDirectory, CancellationToken token)
    {
        // Cleared first, so a build that fails or is cancelled leaves no name; a later send then
        // finds no file and posts without an attachment.
        FeedbackFileName = string.Empty;
        FeedbackFileSize = 0;

        var sources = new List<(DumpDirectoryType Type, string Directory, string Pattern)>();
        // Logs need both the caller's flag and the setting's permission; crash dumps depend only
        // on includeDumps.
        if (includeLogs && !Settings.Default.DisableLogsCollection)
        {
            sources.Add((DumpDirectoryType.DumpDirectoryLogs, ApplicationEx.SvcLogsFolderPath, "*"));
            sources.Add((DumpDirectoryType.DumpAppDirectoryLogs, appDataDirectory, "*"));
            // Only *.log files are taken from the temp directory, while each other source
            // contributes every top-level file.
            sources.Add((DumpDirectoryType.DumpDirectoryInstallerLogs, appTempDirectory, "*.log"));
        }

        if (includeDumps)
        {
            sources.Add((DumpDirectoryType.DumpDirectoryCrashDumps, ApplicationEx.SvcDumpFolderPath, "*"));
        }

        // An empty or missing directory adds nothing.
        var files = sources.Where(s => Directory.Exists(s.Directory))
            .SelectMany(s => Directory.GetFiles(s.Directory, s.Pattern).Select(file => (s.Type, File: file)))
            .ToList();

        // Uses a fixed name in the temp folder, so each build truncates and overwrites the
        // previous archive.
        var path = Path.Combine(Path.GetTempPath(), ArchiveName);
        AppLogger.Info($"[FeedbackManager] Archiving {files.Count} files into {path}");

        // The archive must be disposed before its size is read, because the zip's central
        // directory is written on dispose.
        using (var archive = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
        {
            for (var i = 0; i < files.Count; i++)
            {
                var (type, file) = files[i];
                // ReadWrite sharing lets a log that is still being written be read.
                await using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // Each entry goes under a folder named after its source type, so equal file names
                // from different sources do not clash.
                await using var target = archive.CreateEntry($"{type}/{Path.GetFileName(file)}").Open();
                await source.CopyToAsync(target, token);
                // Integer percentage of files done: with 4 files, after the third this is 3 * 100
                // / 4 = 75.
                Progress = (i + 1) * 100 / files.Count;
            }
        }

        FeedbackFileSize = new FileInfo(path).Length;
        FeedbackFileName = path;
    }

    private async Task SendAsync(string name, string email, string instanceId, string message, bool includeAttachment, CancellationToken token)
    {
        using var form = new MultipartFormDataContent
        {
            { new StringContent(name), "name" },
            { new StringContent(email), "email" },
            { new StringContent(instanceId), "instance-id" },
            { new StringContent(message), "message" }
        };

        // When no archive exists, the attachment is skipped without an error and the form is still
        // posted.
        if (includeAttachment && File.Exists(FeedbackFileName))
        {
            form.Add(new FileProgressContent(FeedbackFileName, p => Progress = p), "attachment", Path.GetFileName(FeedbackFileName));
        }

        using var httpClient = new HttpClient();
        using var response = await httpClient.PostAsync(Settings.Default.FeedbackUrl, form, token);
        if (!response.IsSuccessStatusCode)
        {
            // A non-success status becomes an exception, so Finish marks the send failed with this
            // message.
            throw new HttpRequestException($"The server answered {(int)response.StatusCode} {response.ReasonPhrase}");
        }
    }

    /// <summary>A file as request content, reporting the percentage sent.</summary>
    private sealed class FileProgressContent(string path, Action<int> report) : HttpContent
    {
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext context) =>
            SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context, CancellationToken cancellationToken)
        {
            await using var file = File.OpenRead(path);
            var buffer = new byte[64 * 1024];
            long sent = 0;
            int read;
            while ((read = await file.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await stream.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                sent += read;
                // Percent of bytes sent: after the first 64 KB block of a 256 KB file, 65536 * 100
                // / 262144 = 25. An empty file never enters the loop, so there is no division by
                // zero.
                report((int)(sent * 100 / file.Length));
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            // Reporting a length lets HttpClient send a Content-Length header instead of using
            // chunked encoding; the length is read from disk at that moment.
            length = new FileInfo(path).Length;
            return true;
        }
    }
}
