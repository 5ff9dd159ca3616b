/*
 * Carries the outcome of an update download: the HTTP status and the file name the server
 * supplied, plus the error and cancellation state inherited from AsyncCompletedEventArgs.
 */
using System;
using System.ComponentModel;
using System.Net;

namespace ZaltaVan.App.Service.Update;

public class UpdateDownloadCompletedEventArgs : AsyncCompletedEventArgs
{
    private readonly HttpStatusCode _statusCode;
    private readonly string _fileName;

    public HttpStatusCode StatusCode
    {
        get
        {
            // RaiseExceptionIfNecessary throws when Error is set or the download was cancelled, so
            // the status can be read only after an uncancelled, error-free finish.
            RaiseExceptionIfNecessary();
            return _statusCode;
        }
    }

    public string FileName
    {
        get
        {
            RaiseExceptionIfNecessary();
            return _fileName;
        }
    }

    public UpdateDownloadCompletedEventArgs(HttpStatusCode statusCode, string fileName, Exception error, bool cancelled)
        : base(error, cancelled, null)
    {
        this._statusCode = statusCode;
        this._fileName = fileName;
    }

    /// <summary>
    /// Always null, because the constructor passes no user state to the base class.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public new object UserState
    {
        get
        {
            return base.UserState;
        }
    }
}
