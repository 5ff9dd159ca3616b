/*
 * Downloads an update file over HTTP into a writable stream supplied by the caller, on a
 * BackgroundWorker, then raises GetFileAsyncComplete with the status, the Content-Disposition file
 * name and any error. GetFileAsync appends client identification parameters to the URL and blocks
 * the worker on an async HttpClient request bounded by a timeout. Failures go into the shared
 * _error field, which the completion handler passes to the event args together with the
 * _bCancelled flag. Cancel and Dispose reach the running request through the
 * CancellationTokenSource that the worker creates. Static helpers read a remote file name with a
 * HEAD request and check a file's signature.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using ZaltaVan.App.Service.External.HttpProgress;
using ZaltaVan.App.Service.Nlog;
using ZaltaVan.Core.Native;

namespace ZaltaVan.App.Service.Update;

public class UpdateFileDownloader : IDisposable
{
    /// <summary>
    /// In seconds: 600 gives ten minutes, used both as the client timeout and as the token source's
    /// self-cancel delay.
    /// </summary>
    private const int DefaultTimeout = 10 * 60;

    private CancellationTokenSource _cancellationToken;

    private Boolean _bCancelled = false;
    private Exception _error = null;

    private readonly string _url;
    /// <summary>
    /// Owned by the caller: nothing in this class closes or disposes it, including Dispose.
    /// </summary>
    private readonly FileStream _fileStream;
    private readonly int _timeout;
    private readonly string _appInstanceId;
    private bool _disposed = false;

    public UpdateFileDownloader(string appInstanceId, string url, FileStream fileStream, int timeout = DefaultTimeout)
    {
        _appInstanceId = appInstanceId;
        _url = url ?? throw new ArgumentNullException(nameof(url));
        _fileStream = fileStream ?? throw new ArgumentNullException(nameof(fileStream));
        _timeout = timeout;

        // Validate inputs
        if (string.IsNullOrWhiteSpace(url))
            throw new ArgumentException("URL cannot be empty", nameof(url));

        if (!fileStream.CanWrite)
            throw new ArgumentException("FileStream must be writable", nameof(fileStream));
    }

    public void Cancel()
    {
        _bCancelled = true;
        // Before the download starts the source is still null; the worker then sees the flag and
        // cancels the source it creates.
        _cancellationToken?.Cancel();
    }

    public event UpdateDownloadCompletedEventHandler GetFileAsyncComplete;

    protected virtual void OnGetFileAsyncComplete(object sender, UpdateDownloadCompletedEventArgs e)
    {
        // Always passes this as the sender, whatever sender argument was supplied.
        GetFileAsyncComplete?.Invoke(this, e);
    }

    public void GetFileAsync(Progress<ICopyProgress> progress)
    {
        var backgroundWorker = new BackgroundWorker();

        backgroundWorker.DoWork += (s, e) =>
        {
            try
            {
                // The _url must already contain a query string, because ConstructDownloadUrl appends
                // parameters starting with '&'.
                var task = GetFileAsyncInternal(ConstructDownloadUrl(_url), _fileStream, progress, _timeout);
                // Blocks this worker thread until the request ends; GetFileHttpClient catches
                // request exceptions, so most failures arrive here as a null result rather than as
                // a throw.
                task.Wait();
                e.Result = task.Result;

                var response = task.Result;
                // A null response means the request threw and _error already holds the exception.
                if (response != null && !response.IsSuccessStatusCode)
                {
                    CommonLoggers.AppLogger.Error($"[{nameof(UpdateFileDownloader)}.{nameof(GetFileAsync)}] download failed code={response.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                CommonLoggers.AppLogger.Error($"[{nameof(UpdateFileDownloader)}.{nameof(GetFileAsync)}] DoWork exception: {ex.Message}");
                _error = ex;
                e.Result = null;
            }
        };

        // Builds and raises the completion event; if that throws, the catch raises a second event
        // with InternalServerError and swallows any failure from raising it.
        backgroundWorker.RunWorkerCompleted += (s, e) =>
        {
            try
            {
                if (e.Error != null)
                {
                    CommonLoggers.AppLogger.Error($"[{nameof(UpdateFileDownloader)}.{nameof(GetFileAsync)}] BackgroundWorker error: {e.Error.Message}");
                    _error = e.Error;
                }

                 var httpResponse = e.Result as HttpResponseMessage;
                var fileName = string.Empty;
                // Defaults used when there is no response: a request that threw is reported as
                // ServiceUnavailable with an empty file name.
                var statusCode = HttpStatusCode.ServiceUnavailable;

                if (httpResponse != null)
                {
                    statusCode = httpResponse.StatusCode;
                    fileName = httpResponse.Content.Headers.ContentDisposition?.FileName;

                    if (!string.IsNullOrEmpty(fileName))
                    {
                        // Strips only leading and trailing backslashes and single quotes from the
                        // name taken from the header.
                        char[] trimmer = ['\\', '\''];
                        fileName = fileName.Trim(trimmer);
                    }
                }

                var ev = new UpdateDownloadCompletedEventArgs(statusCode, fileName, _error, _bCancelled);
                OnGetFileAsyncComplete(s, ev);
            }
            catch (Exception ex)
            {
                CommonLoggers.AppLogger.Error($"[{nameof(UpdateFileDownloader)}.{nameof(GetFileAsync)}] RunWorkerCompleted exception: {ex.Message}");
                var ev = new UpdateDownloadCompletedEventArgs(HttpStatusCode.InternalServerError, null, ex, _bCancelled);
                try
                {
                    OnGetFileAsyncComplete(s, ev);
                }
                catch { }
            }
        };

        backgroundWorker.RunWorkerAsync();
    }

    private async Task<HttpResponseMessage> GetFileAsyncInternal(string url, FileStream fileStream, Progress<ICopyProgress> progress, int timeout)
    {
        HttpResponseMessage response = null;

        using (var httpClient = new HttpClient())
        {
            httpClient.Timeout = TimeSpan.FromSeconds(timeout);
            // A new source for each download that also cancels itself after the timeout, so
            // Cancel, Dispose and the timeout all end the request through the same token.
            _cancellationToken = new CancellationTokenSource(TimeSpan.FromSeconds(timeout));
            if (_bCancelled) _cancellationToken.Cancel();
            response = await GetFileHttpClient(httpClient, url, fileStream, _cancellationToken, progress);
        }

        return response;
    }

    private async Task<HttpResponseMessage> GetFileHttpClient(HttpClient httpClient, string uri,
            FileStream fileStream, CancellationTokenSource cts, Progress<ICopyProgress> progress)
    {
        try
        {
            // The overload that takes a stream and a progress reporter is an extension method, not
            // a standard HttpClient method.
            HttpResponseMessage response = await httpClient.GetAsync(uri, fileStream, progress, cts.Token);
            return response;
        }
        catch (Exception ex)
        {
            CommonLoggers.AppLogger.Error("[" + nameof(UpdateFileDownloader) + "." + nameof(GetFileHttpClient) + "] exception url=" + uri + " error=" + ex.Message);
            // The error is recorded, not rethrown, so the worker completes normally and the event
            // carries the exception.
            _error = ex;
        }

        return null;
    }

    private string ConstructDownloadUrl(string url)
    {
        // Example: 'base?f=1' becomes 'base?f=1&channel=application&app-product=...'. Each value
        // is URL-encoded, so spaces become '+' and reserved characters are escaped.
        return url
                + "&channel=application"
                + "&app-product=" + HttpUtility.UrlEncode(ApplicationEx.ProductName)
                + "&app-version=" + HttpUtility.UrlEncode(ApplicationEx.AppVersionString)
                + "&app-instance-id=" + HttpUtility.UrlEncode(_appInstanceId)
                + "&app-os-version=" + HttpUtility.UrlEncode(Environment.OSVersion.ToString())
                + "&app-platform=" + HttpUtility.UrlEncode(ArchitectureInfo.GetCurrentArch());
    }

    public static async Task<string> GetFileNameAsync(string url)
    {
        // Sends HEAD so only headers are fetched; EnsureSuccessStatusCode throws
        // HttpRequestException on any non-2xx status.
        using (var client = new HttpClient())
        using (var request = new HttpRequestMessage(HttpMethod.Head, url))
        using (HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();

            if (response.Content.Headers.ContentDisposition != null)
            {
                ContentDispositionHeaderValue header = response.Content.Headers.ContentDisposition;
                // The encoded filename* value is used first. Otherwise the plain filename has its
                // double quotes trimmed, and if the header has neither the result is null.
                return header.FileNameStar ?? header.FileName?.Trim('"');
            }
            else
            {
                var uri = new Uri(url);
                // Falls back to the last segment of the URL path: a path of /files/setup.exe gives
                // setup.exe, and a path ending in '/' gives an empty string.
                return Path.GetFileName(uri.AbsolutePath);
            }
        }
    }

    public static bool VerifyFileSignature(string filePath)
    {
        return CertificateUtilities.IsFileSigned(filePath);
    }

    #region IDisposable Support

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // A repeated call, or a call with disposing false, does nothing.
        if (_disposed || !disposing)
            return;

        lock (this)
        {
            if (disposing)
            {
                // Cancels any running request before its token source is disposed.
                Cancel();
                _cancellationToken?.Dispose();
            }

            _disposed = true;
        }
    }

    #endregion IDisposable Support
}
