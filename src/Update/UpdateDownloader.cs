namespace ZaltaVan.App.Service.Update
{
    using System.ComponentModel;
#nullable enable
    public delegate void GetJsonAsyncCompleteHandler(object sender, RunWorkerCompletedEventArgs e);

    public enum JsonDownloadError
    {
        NoError,
        ErrorHttp,
        /// <summary>
        /// ErrorNotSupported is set to 1, the same value as ErrorHttp, and the members after it
        /// continue from 2, so values do not tell these two apart.
        /// </summary>
        ErrorNotSupported = 1,
        ErrorJson,
        ErrorCanceled,
        ErrorTimeout,
        ErrorUnknown
    }
}
