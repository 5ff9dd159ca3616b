/*
 * Drives update checks from a FluentScheduler schedule or from direct calls. A check fetches the
 * feed through UpdateJsonDownloader and fills UpdateInfo when the feed's version is newer. A
 * download writes the installer to a single fixed path under AppUpdateFolderPath through
 * UpdateFileDownloader, and installing hands that file to UpdateInstaller once
 * ValidateDownloadedFile has checked its signature, size and file version. The work finishes in
 * completion callbacks on other threads, which clear _inProgress and report through IsFailure,
 * FailureMessage, IsCanceled, UpdateBinaryIsAvailable and DownloadProgress, for callers to read.
 */
using ZaltaVan.App.Service.External.HttpProgress;
using ZaltaVan.App.Service.Nlog;
using ZaltaVan.Connect.Service.Properties;
using ZaltaVan.Core.Extensions;
using ZaltaVan.Core.Native;
using FluentScheduler;
using System.Diagnostics;
using System.Net;

namespace ZaltaVan.App.Service.Update;

/// <summary>
/// Runs update checks on the chosen schedule and downloads or installs the installer. _inProgress,
/// tested and set under the lock, allows only one check or download at a time.
/// </summary>
public class UpdateManager
{
    private UpdateManagerState _state;
    private Schedule? _schedule;
    /// <summary>
    /// Time of the previous check. Its hour and minute set the time of day for the dated schedules,
    /// and its weekday or day of month picks the day.
    /// </summary>
    private readonly DateTime _lastCheck;
    /// <summary>
    /// Compared in SetSchedule to skip an unchanged schedule, and read by NextCheckDateTime.
    /// </summary>
    private UpdateSchedule _updateSchedule;
    private bool _inProgress;
    private readonly string? _appInstanceId;
    /// <summary>
    /// Held only while a request runs, so that Cancel can reach it; the completion callbacks take
    /// it out under the lock before disposing it.
    /// </summary>
    private UpdateJsonDownloader? _jsonDownloader;
    private UpdateFileDownloader? _fileDownloader;

    public string FailureMessage { get; set; } = string.Empty;

    public UpdateManager(DateTime lastCheck, UpdateSchedule schedule, string appInstanceId)
    {
        _lastCheck = lastCheck;
        _appInstanceId = appInstanceId;
        SetSchedule(schedule);
    }

    public bool IsCanceled { get; set; }
    public bool UpdateBinaryIsAvailable { get; set; }
    public UpdateInformation? UpdateInfo { get; set; }
    public bool UpdateAvailable => UpdateInfo != null;
    public bool InProgress => _inProgress;
    public bool IsFailure { get; set; }

    public int DownloadProgress { get; private set; }

    public bool DownloadAutomatically { get; set; }

    public bool InstallAutomatically { get; set; }

    public void SetSchedule(UpdateSchedule schedule)
    {
        // Returning early keeps the running schedule instead of restarting it.
        if (_updateSchedule == schedule) return; // already set
        // The old schedule is stopped first, so the old and new schedules don't both keep firing
        // CheckUpdateJob.
        _schedule?.StopAndBlock();
        _updateSchedule = schedule;
        var nextCheck = NextCheckDateTime();
        // A check that is due or overdue runs at once, before the regular times. Example: Daily,
        // with the last check yesterday at 09:30 and the time now 14:00, gives a next check of
        // today at 09:30. That is before now, so the job runs immediately and then every day at
        // 09:30.
        var bSoon = nextCheck <= DateTime.Now;
        switch (_updateSchedule)
        {
            case UpdateSchedule.Daily:
                if (bSoon) _schedule = new Schedule(CheckUpdateJob, run => { run.Now().AndEvery(1).Days().At(_lastCheck.Hour, _lastCheck.Minute); });
                else _schedule = new Schedule(CheckUpdateJob, run => { run.Everyday().At(_lastCheck.Hour, _lastCheck.Minute); });
                break;
            case UpdateSchedule.Weekly:
                if (bSoon) _schedule = new Schedule(CheckUpdateJob, run => { run.Now().AndEvery(_lastCheck.DayOfWeek).At(_lastCheck.Hour, _lastCheck.Minute); });
                else _schedule = new Schedule(CheckUpdateJob, run => { run.Every(_lastCheck.DayOfWeek).At(_lastCheck.Hour, _lastCheck.Minute); });
                break;
            case UpdateSchedule.Monthly:
                // make sure it works for every month
                var day = Math.Min(_lastCheck.Day, 28);
                // Example: a last check on the 31st gives day 28, so checks run on the 28th of
                // every month, February included.
                if (bSoon) _schedule = new Schedule(CheckUpdateJob, run => { run.Now().AndEvery(1).Months().On(day).At(_lastCheck.Hour, _lastCheck.Minute); });
                else _schedule = new Schedule(CheckUpdateJob, run => { run.Every(1).Months().On(day).At(_lastCheck.Hour, _lastCheck.Minute); });
                break;
            case UpdateSchedule.Never:
                // Nothing runs afterwards, and the old schedule is already stopped, so automatic
                // checks end.
                _schedule = null;
                break;
            case UpdateSchedule.Auto:
                // Auto ignores _lastCheck: it checks once now and then once a day, counted from
                // this start.
                _schedule = new Schedule(CheckUpdateJob, run => { run.Now().AndEvery(1).Days(); });
                break;
            default:
                _schedule = null;
                // _updateSchedule already holds the undefined value at this point. Usually
                // NextCheckDateTime has thrown before this, so this line is reached only when
                // _lastCheck is DateTime.MinValue.
                throw new ArgumentOutOfRangeException(nameof(schedule), schedule, null);
        }

        _schedule?.Start();
    }

    private DateTime NextCheckDateTime()
    {
        // A check that has never run is due now, so SetSchedule starts the job at once.
        if (_lastCheck == DateTime.MinValue) return DateTime.Now;
        var nextCheck = DateTime.MinValue;
        switch (_updateSchedule)
        {
            case UpdateSchedule.Daily:
                nextCheck = _lastCheck.AddDays(1);
                break;
            case UpdateSchedule.Weekly:
                nextCheck = _lastCheck.AddDays(7);
                break;
            case UpdateSchedule.Monthly:
                nextCheck = _lastCheck.AddMonths(1);
                break;
            case UpdateSchedule.Auto:
                nextCheck = DateTime.Now;
                break;
            // Never leaves DateTime.MinValue, which counts as due, but no schedule is created for
            // it.
            case UpdateSchedule.Never:
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(_updateSchedule), _updateSchedule, null);
        }

        return nextCheck;
    }

    // executed in a background thread
    private void CheckUpdateJob()
    {
        CheckUpdateWorker();
    }

    /// <summary>
    /// With install true, a successful check goes straight on to download and install; with false,
    /// the work ends once UpdateInfo is set. The call returns as soon as the request has started,
    /// and the result arrives in the completion callback on another thread.
    /// </summary>
    private void CheckUpdateWorker(bool install = false)
    {
        // A caller that finds _inProgress set gets no check and no notice.
        lock (this)
        {
            if (_inProgress) return;
            _inProgress = true;
        }
        _state = UpdateManagerState.CheckingForUpdate;
        IsCanceled = false;
        IsFailure = false;
        _jsonDownloader =
            new UpdateJsonDownloader(_appInstanceId ?? string.Empty, Settings.Default.UpdateUrl, timeout: 300);
        // Each early return below clears _inProgress and resets _state. Leaving one out would
        // block every later check, because CheckUpdateWorker returns while _inProgress is set.
        _jsonDownloader.GetJsonAsyncComplete += (s, e) =>
        {
            var cancelled = e.Cancelled;
            UpdateJsonDownloader? toDispose = null;
            // The downloader is taken out under the lock that Cancel also takes, so Cancel sees
            // either the live downloader or null, never one that is being disposed.
            lock (this)
            {
                toDispose = _jsonDownloader;
                _jsonDownloader = null;
            }

            toDispose?.Dispose();

            // Cancelled and Error are checked before Result because reading Result throws when
            // either one is set.
            if (cancelled)
            {
                CommonLoggers.AppLogger.Error("[UpdateManager] update check was canceled");
                IsCanceled = true;
                _inProgress = false;
                _state = UpdateManagerState.None;
                return;
            }

            IsCanceled = false;
            if (e.Error != null)
            {
                // we were not able to get json
                CommonLoggers.AppLogger.Error(
                    "[UpdateManager] update check encountered an error " + e.Error?.Message);
                _inProgress = false;
                IsFailure = true;
                FailureMessage = e.Error?.Message ?? string.Empty;
                _state = UpdateManagerState.None;
                return;
            }

            // A null result, such as a response body of JSON null, ends here.
            var updateJson = e.Result as UpdateJson;
            if (updateJson == null)
            {
                CommonLoggers.AppLogger.Error("[UpdateManager] update check encountered an error: result is not UpdateJson");
                _inProgress = false;
                IsFailure = true;
                FailureMessage = "Invalid update information received.";
                _state = UpdateManagerState.None;
                return;
            }

            if (updateJson.latest_version == null)
            {
                CommonLoggers.AppLogger.Error("[UpdateManager] json.latest_version is null");
                _inProgress = false;
                IsFailure = true;
                FailureMessage = "Update information is missing the latest version.";
                _state = UpdateManagerState.None;
                return;
            }
            Version? latestVersion = null;
            CommonLoggers.AppLogger.Info("[UpdateManager] json=\n" + updateJson.DumpString());
            // new Version needs two to four numeric parts: "2.1.0" parses, while "2" or "2.x"
            // throws and is reported by the catch below.
            try
            {
                // jsonUpdate schema
                if (updateJson is {latest_version: not null})
                    latestVersion = new Version(updateJson.latest_version);
                if (latestVersion == null)
                {
                    CommonLoggers.AppLogger
                        .Error("[UpdateManager] Json with update is availible but latest_version is not availible");
                    _inProgress = false;
                    IsFailure = true;
                    FailureMessage = "Invalid latest version information received.";
                    _state = UpdateManagerState.None;
                    return;
                }
            }
            catch (Exception ex)
            {
                CommonLoggers.AppLogger.Error("[UpdateManager] Error while getting version from json. json.latest_version=" +
                                              updateJson.latest_version + ". error=" + ex.Message);
                _inProgress = false;
                IsFailure = true;
                FailureMessage = "Invalid version information received.";
                _state = UpdateManagerState.None;
                return;
            }

            // When the feed's version is not newer than the running one, UpdateInfo is cleared, so
            // UpdateAvailable turns false, and IsFailure stays false.
            if (latestVersion != null && latestVersion.CompareToEx(ApplicationEx.AppVersion) <= 0)
            {
                CommonLoggers.AppLogger.Info(
                    "[UpdateManager] Current version is newer or equal to the available version. json.latest_version=" +
                    updateJson.latest_version);
                _inProgress = false;
                UpdateInfo = null;
                _state = UpdateManagerState.None;
                return;
            }

            CommonLoggers.AppLogger.Info($"[UpdateManager] new version is availible {latestVersion}");
            var updateUrl = updateJson.GetUpdateUrl();
            // A missing URL is only logged. UpdateInfo is still set, so UpdateAvailable is true
            // while the public DownloadUpdate and InstallUpdate refuse to run.
            if (updateUrl == null)
            {
                CommonLoggers.AppLogger.Error("[UpdateManager] Update is available but update url is null.");
            }
            // The notes come from the first releases entry, as do the URL and the size through
            // GetUpdateUrl and GetUpdateSize.
            UpdateInfo = new UpdateInformation
            {
                NewVersion = latestVersion,
                ReleaseNotes = updateJson.releases?[0].release_notes_html,
                ReleaseNotesUrl = updateJson.releases?[0].release_notes_url,
                UpdateUrl = updateJson.GetUpdateUrl(),
                FileSize = updateJson.GetUpdateSize()
            };
            if (install)
            {
                // On this path _inProgress stays true here and is cleared when DownloadUpdate
                // finishes.
                if (UpdateInfo.UpdateUrl != null)
                    DownloadUpdate(install);
            }
            else
            {
                _inProgress = false;
                _state = UpdateManagerState.None;
            }
        };
        _jsonDownloader.GetJsonAsync();
    }

    /// <summary>
    /// The checks run in order, and the first failure returns false: signature, then size, then
    /// file version. Example: an expected size of 1048576 with a 1048000-byte file fails, while an
    /// expected size of 0 skips the size test.
    /// </summary>
    private static bool ValidateDownloadedFile(Version updateVersion, long fileSize, string filePath)
    {
        var signed = CertificateUtilities.IsFileSigned(filePath);
        if (!signed)
        {
            CommonLoggers.AppLogger.Error("[UpdateManager] Update file signature is not invalid: " +
                                          filePath + ".");
            return false;
        }

        if (fileSize != 0 && fileSize != new FileInfo(filePath).Length)
        {
            CommonLoggers.AppLogger.Error("[UpdateManager] Update file size is not invalid: " +
                                          $"{fileSize}.");
            return false;
        }

        var fileVersionInfo = FileVersionInfo.GetVersionInfo(filePath);
        var verStringNew = fileVersionInfo.FileVersion;
        if (verStringNew == null)
        {
            CommonLoggers.AppLogger.Error("[UpdateManager] Can't get file version: " +
                                          filePath + ".");
            return false;
        }

        // The version stamped into the file must match the feed's version, so an older installer
        // left at the path is rejected.
        if (new Version(verStringNew).CompareToEx(updateVersion) != 0)
        {
            CommonLoggers.AppLogger.Error(
                $"[UpdateManager] downloaded file has different version: {filePath} {verStringNew}.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Callers set _inProgress beforehand, and this method or its completion callback clears it.
    /// The file always goes to the same path, so each download replaces the one before.
    /// </summary>
    private void DownloadUpdate(bool installUpdate)
    {
        var url = UpdateInfo?.UpdateUrl;
        _state = UpdateManagerState.DownloadingUpdate;
        var updateFilePath = Path.Combine(ApplicationEx.AppUpdateFolderPath, "zaltavan-secure-connect.exe");
        // A file from an earlier download that still passes validation is reused without any
        // network request.
        if (File.Exists(updateFilePath))
        {
            if (ValidateDownloadedFile(UpdateInfo!.NewVersion!, UpdateInfo.FileSize, updateFilePath))
            {
                CommonLoggers.AppLogger.Info("[DownloadUpdate] Update file is already downloaded.");
                UpdateBinaryIsAvailable = true;
                if (installUpdate) UpdateInstaller.InstallUpdate(updateFilePath);
                _inProgress = false;
                _state = UpdateManagerState.None;
                return;
            }

            // An invalid file is removed first; a failed delete is only logged, and the download
            // still goes ahead.
            try
            {
                File.Delete(updateFilePath);
            }
            catch (Exception e)
            {
                CommonLoggers.AppLogger.Error("[DownloadUpdate] failed to delete file. error=" + e.Message);
            }
        }

        // The completion callback owns this stream and closes it before the file is validated or
        // installed.
        var fileStream = new FileStream(updateFilePath, FileMode.OpenOrCreate, FileAccess.Write);
        _fileDownloader =
            new UpdateFileDownloader(_appInstanceId!, url, fileStream, 600);
        var progress = new Progress<ICopyProgress>();
        // Progress<T> posts each report to the context captured when it was created, or to the
        // thread pool if there is none. Example: 5,000,000 of 20,000,000 bytes gives
        // 5,000,000*100/20,000,000 = 25; multiplying first keeps integer division from giving 0.
        progress.ProgressChanged += (_, copyProgress) =>
        {
            // ExpectedBytes is -1 when the server sends no length; the progress then stays as it is.
            if (copyProgress.ExpectedBytes > 0)
                DownloadProgress = (int)(copyProgress.BytesTransferred * 100 / copyProgress.ExpectedBytes);
        };


        _fileDownloader.GetFileAsyncComplete += (s, e) =>
        {
            // Closing the stream first releases the file, so ValidateDownloadedFile and the
            // installer see the finished contents.
            fileStream.Close();
            fileStream.Dispose();
            fileStream = null;
            UpdateFileDownloader? toDispose = null;
            lock (this)
            {
                toDispose = _fileDownloader;
                _fileDownloader = null;
            }

            toDispose!.Dispose();
            // StatusCode throws for a cancelled download, so a cancel that came too late to stop
            // the request fails here too.
            if (e.Error != null || e.Cancelled)
            {
                CommonLoggers.AppLogger.Error("[DownloadUpdate] (http) update downloading failed (exception)  " +
                                              $"url={url} filename={updateFilePath} error={e.Error?.Message}");

                UpdateBinaryIsAvailable = false;
                IsFailure = true;
                FailureMessage = e.Error?.Message ?? "Update download was canceled.";
                _state = UpdateManagerState.None;
            }
            else
            {
                // Any status other than 200, such as 206 or 404, counts as a failed download.
                var bSuccess = e.StatusCode == HttpStatusCode.OK;
                if (!bSuccess)
                {
                    CommonLoggers.AppLogger.Error("[DownloadUpdate] (http) update downloading failed  " +
                                                  $"url={url} filename={updateFilePath} StatusCode={e.StatusCode}");

                    UpdateBinaryIsAvailable = false;
                    IsFailure = true;
                    FailureMessage = $"Update download failed with status code: {e.StatusCode}";
                    _state = UpdateManagerState.None;
                }
                else
                {
                    CommonLoggers.AppLogger.Info("[DownloadUpdate] (http) update downloading completed  " +
                                                 $"url={url} filename={updateFilePath} StatusCode={e.StatusCode}");

                    // The file is validated before UpdateBinaryIsAvailable is set, so a corrupt or
                    // mismatched file is not reported as ready.
                    if (!ValidateDownloadedFile(UpdateInfo!.NewVersion!, UpdateInfo.FileSize, updateFilePath))
                    {
                        UpdateBinaryIsAvailable = false;
                        CommonLoggers.AppLogger.Info("[DownloadUpdate] downloaded update binary is notvalid " +
                                                     $"url={url} filename={updateFilePath}");

                        IsFailure = true;
                        FailureMessage = "Downloaded update file is invalid.";
                        _state = UpdateManagerState.None;
                    }
                    else
                    {
                        UpdateBinaryIsAvailable = true;
                        if (installUpdate)
                        {
                            CommonLoggers.AppLogger.Info($"[DownloadUpdate] installing new version {UpdateInfo.NewVersion}");
                            _state = UpdateManagerState.InstallingUpdate;
                            UpdateInstaller.InstallUpdate(updateFilePath);
                        }
                    }
                }
            }

            // Every branch above ends here, so _inProgress is cleared and _state reset even after
            // the file has been handed to the installer.
            _inProgress = false;
            _state = UpdateManagerState.None;
        };

        _fileDownloader.GetFileAsync(progress);
    }

    public void Cancel()
    {
        // Takes the same lock the completion callbacks use to detach the downloaders, so only a
        // live downloader is cancelled; with nothing running, this does nothing.
        lock (this)
        {
            _jsonDownloader?.Cancel();
            _fileDownloader?.Cancel();
        }
    }

    public bool CheckUpdate()
    {
        // Returns false only when a check or download is already running. True means the check has
        // started, and its outcome arrives later through the status properties.
        if (_inProgress) return false;
        CheckUpdateJob();
        return true;
    }

    public bool DownloadUpdate()
    {
        // Requires UpdateInfo from an earlier check, with a version and a URL. _inProgress is
        // claimed here because the private DownloadUpdate does not claim it. The file is
        // downloaded and validated but not installed.
        lock (this)
        {
            if (_inProgress || UpdateInfo == null || UpdateInfo.NewVersion == null || UpdateInfo.UpdateUrl == null) return false;
            _inProgress = true;
        }
        DownloadUpdate(false);
        return true;
    }

    public bool InstallUpdate()
    {
        _state = UpdateManagerState.InstallingUpdate;
        // Refuses while other work is running or when no update with a URL is known.
        if (_inProgress || UpdateInfo == null || UpdateInfo.NewVersion == null || UpdateInfo.UpdateUrl == null)
        {
            _state = UpdateManagerState.None;
            return false;

        }
        var updateFilePath = Path.Combine(ApplicationEx.AppUpdateFolderPath, "zaltavan-secure-connect.exe");
        // The file at the update path is validated again, as it may have been replaced or never
        // downloaded.
        var launched = ValidateDownloadedFile(UpdateInfo.NewVersion, UpdateInfo.FileSize, updateFilePath) &&
                       UpdateInstaller.InstallUpdate(updateFilePath);
        // launched is false when validation failed, because && then skips the installer; otherwise
        // it is the installer's own result.
        _state = UpdateManagerState.None;
        return launched;
    }
}
