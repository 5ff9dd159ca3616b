/*
 * Declares a completion callback signature and the error categories for a JSON download.
 */
namespace ZaltaVan.App.Service.Update
{
    using System.ComponentModel;
#nullable enable
    /// <summary>
    /// Uses BackgroundWorker's completion args, which carry Result, Error and Cancelled.
    /// </summary>
    public delegate void GetJsonAsyncCompleteHandler(object sender, RunWorkerCompletedEventArgs e);

    public enum JsonDownloadError
    {
        NoError,
        ErrorHttp,
        ErrorNotSupported,
        ErrorJson,
        ErrorCanceled,
        ErrorTimeout,
        ErrorUnknown
    }
}
