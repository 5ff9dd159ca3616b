/*
 * Fetches the update feed over HTTP on a BackgroundWorker thread and reports it through
 * GetJsonAsyncComplete. Failures are not thrown: they are logged and kept in _error. Cancel sets a
 * flag and cancels the token source, so the completion event builds its own arguments from the
 * result, _error and that flag. The token source is replaced for each request and disposed in
 * Dispose.
 */
using ZaltaVan.App.Service.Nlog;
using ZaltaVan.Core.Native;
using System.ComponentModel;
using System.Net.Http.Json;
using System.Web;

namespace ZaltaVan.App.Service.Update;

public class UpdateJsonDownloader : IDisposable
{
    private CancellationTokenSource? _cancellationToken;
    private const string StrUpdateUrl = @"https://www.zaltavan.example/_api/updates/zaltavan-connect";
    private const int DefaultTimeout = 300;
    private readonly string _url;
    private readonly int _timeout;
    private bool _bCancelled;
    /// <summary>
    /// The last failure of the request, passed on as the Error of the completion event.
    /// </summary>
    private Exception? _error;
    private readonly string _appInstanceId;

    public UpdateJsonDownloader(string appInstanceId, string url = StrUpdateUrl, int timeout = DefaultTimeout)
    {
        _appInstanceId = appInstanceId;
        _url = url;
        _timeout = timeout;
    }

    public void Cancel()
    {
        _bCancelled = true;
        _cancellationToken?.Cancel();
    }

    public event GetJsonAsyncCompleteHandler? GetJsonAsyncComplete;

    /// <summary>
    /// Passes this as the sender, not the BackgroundWorker it receives.
    /// </summary>
    protected virtual void OnGetJsonAsyncComplete(object sender, RunWorkerCompletedEventArgs e)
    {
        GetJsonAsyncComplete?.Invoke(this, e);
    }


    /// <summary>
    ///     Downloads the update information in the background
    /// </summary>
    public void GetJsonAsync()
    {
        var backgroundWorker = new BackgroundWorker();
        backgroundWorker.DoWork += (s, e) =>
        {
            // Wait blocks the worker thread until the request ends; GetJsonAsyncInternal catches
            // every exception, so on errors it returns null instead of faulting.
            var task = GetJsonAsyncInternal(_url, _timeout);
            task.Wait();
            e.Result = task.Result;
        };

        backgroundWorker.RunWorkerCompleted += (s, e) =>
        {
            // Built anew because the work catches its own exceptions, so the worker's own Error
            // would be null and Cancelled false. Receivers must check Cancelled and Error before
            // Result, since RunWorkerCompletedEventArgs.Result throws when either is set.
            var args = new RunWorkerCompletedEventArgs(e.Result, _error, _bCancelled);
            OnGetJsonAsyncComplete(s!, args);
        };

        backgroundWorker.RunWorkerAsync();
    }

    /// <summary>
    ///     Async function to get json with the information about the current version
    /// </summary>
    private async Task<UpdateJson?> GetJsonAsyncInternal(string jsonUrl, int timeout)
    {
        UpdateJson? updateJson = null;
        try
        {
            using (var httpClient = new HttpClient())
            {
                // The client timeout and the token source expire after the same number of seconds;
                // whichever ends the request, the exception reaches a catch and is stored in
                // _error.
                httpClient.Timeout = TimeSpan.FromSeconds(timeout);
                _cancellationToken = new CancellationTokenSource(TimeSpan.FromSeconds(timeout));
                // A Cancel that came before the source existed only set the flag.
                if (_bCancelled) _cancellationToken.Cancel();
                updateJson = await GetJsonHttpClient(httpClient, ConstructJsonUrl(jsonUrl), _cancellationToken, timeout);
            }
        }
        catch (Exception e)
        {
            CommonLoggers.AppLogger.Error($"[GetJsonAsyncInternal] exception url={jsonUrl} error={e.Message} ");
            _error = e;
        }

        return updateJson;
    }

    private async Task<UpdateJson?> GetJsonHttpClient(HttpClient httpClient,
        string uri,
        CancellationTokenSource cts,
        int timeout)
    {
        try
        {
            // A body that can't be read as UpdateJson makes GetFromJsonAsync throw, and
            // cancellation raises OperationCanceledException; both go to the general catch.
            return await httpClient.GetFromJsonAsync<UpdateJson>(uri, cts.Token);
        }
        catch (HttpRequestException e)
        {
            CommonLoggers.AppLogger.Error($"[GetJsonHttpClient] exception  url={uri} " +
                                          $"type={e.GetType()} " +
                                          $"e.HttpRequestError={e.HttpRequestError} " +
                                          $"e.StatusCode={e.StatusCode} " +
                                          $"error={e.Message} ");

            _error = e;
            return null;
        }
        catch (Exception e)
        {
            CommonLoggers.AppLogger.Error($"[GetJsonHttpClient] exception  url={uri} " +
                                          $"type={e.GetType()} " +
                                          $"error={e.Message} ");
            _error = e;
            return null;
        }
    }

    /// <summary>
    /// Appends the query string with a leading "?", so the base URL must have no query of its own.
    /// Each value is URL-encoded; for example, spaces in the OS version become "+".
    /// </summary>
    private string ConstructJsonUrl(string url)
    {
        var constructedUrl = url;
        constructedUrl += @"?app-product=" + HttpUtility.UrlEncode(ApplicationEx.ProductName);
        constructedUrl += @"&app-version=" + HttpUtility.UrlEncode(ApplicationEx.AppVersionString);
        constructedUrl += @"&app-instance-id=" + HttpUtility.UrlEncode(_appInstanceId);
        constructedUrl += @"&app-os-version=" + HttpUtility.UrlEncode(Environment.OSVersion.ToString());
        constructedUrl += @"&app-platform=" + HttpUtility.UrlEncode(ArchitectureInfo.GetCurrentArch());
        return constructedUrl;
    }

    #region Dispose pattern

    private bool _disposed;

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // The class only has managed cleanup, so a call with disposing false does nothing.
        if (_disposed || !disposing) return;
        lock (this)
        {
            if (disposing)
            {
                // ReSharper disable once MethodHasAsyncOverload
                Cancel();
                // Cancel above stops a request still in flight before the source is disposed;
                // clearing the field makes later Cancel calls only set the flag.
                _cancellationToken?.Dispose();
                _cancellationToken = null;
            }

            _disposed = true;
        }
    }

    #endregion
}
