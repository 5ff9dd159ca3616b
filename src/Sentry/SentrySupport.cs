/*
 * Sets up Sentry error reporting and tears it down again, with sending gated by IsEnabled.
 * InitSentrySupport prepares a folder, initialises the SDK with send-time filters, then hooks
 * unhandled exceptions and unobserved task exceptions. ReleaseSentry closes the SDK only after an
 * init has completed.
 */
using ZaltaVan.Core.Native;
using ZaltaVan.App.Service.Nlog;
using Sentry;

namespace ZaltaVan.App.Service.Sentry
{
    public static class SentrySupport
    {
        /// <summary>
        /// Read inside the BeforeSend callbacks for each item, so switching it takes effect at once
        /// without re-initialising; while false, captured events and transactions are dropped.
        /// </summary>
        public static bool IsEnabled { get; set; } = false;
        /// <summary>
        /// Set last in InitSentrySupport and cleared by ReleaseSentry, so Close runs at most once
        /// per init.
        /// </summary>
        private static bool _isSentryInitialized = false;
        
        public static void InitSentrySupport()
        {
            var dataFolderPath = Path.Combine(ApplicationEx.AppConfigFolderPath, ApplicationEx.InternalName, "Sentry");
            // A failure to create the folder is only logged, and initialisation goes on.
            try
            {
                if (!Directory.Exists(dataFolderPath))
                    Directory.CreateDirectory(dataFolderPath);
            }
            catch (Exception e)
            {
                CommonLoggers.AppLogger.Error("Failed to re-create directory " + dataFolderPath +
                                              " error=" + e.Message);
            }

            SentrySdk.Init(o =>
            {
                o.Dsn = "https://publickey@o0.ingest.sentry.io/0";
                o.Environment = "production";
                o.Release = "zaltavan-secure-connect@" + ApplicationEx.AppVersionString;
                o.Debug = false;

                o.SendDefaultPii = false;
                o.IsGlobalModeEnabled = false;
                o.CacheDirectoryPath = Path.Combine(ApplicationEx.AppConfigFolderPath, ApplicationEx.InternalName);
                // Returning null from these callbacks makes the SDK discard the item.
                o.SetBeforeSend((sentryEvent, hint) =>
                {
                    return IsEnabled ? sentryEvent : null;
                });
                o.SetBeforeSendTransaction((sentryTransaction, hint) =>
                {
                    return IsEnabled ? sentryTransaction : null;
                });
            });
            AppDomain.CurrentDomain.UnhandledException += (s, ex) =>
            {
                // ExceptionObject is typed object and may not be an Exception; such objects are
                // not reported.
                if (ex.ExceptionObject is not Exception e) return;
                SentrySdk.CaptureException(e);
                // This handler usually runs just before the process ends, so the queued event gets
                // up to two seconds to be sent.
                SentrySdk.Flush(TimeSpan.FromSeconds(2));
            };

            TaskScheduler.UnobservedTaskException += (s, ex) =>
            {
                // Out-of-memory failures anywhere in the aggregate are not sent, but SetObserved
                // runs in both cases.
                if (IsSystemOutOfMemoryException(ex.Exception) == false)
                {
                    SentrySdk.CaptureException(ex.Exception);
                }
                ex.SetObserved();
            };
            
            _isSentryInitialized = true;
        }
        
        private static bool IsSystemOutOfMemoryException(AggregateException aggregateException)
        {
            foreach (var exception in aggregateException.InnerExceptions)
            {
                if (ContainsOutOfMemoryException(exception))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Walks the InnerException chain, but at an AggregateException it searches each inner
        /// exception recursively and stops there. Example: an AggregateException holding an
        /// InvalidOperationException whose InnerException is an OutOfMemoryException gives true.
        /// </summary>
        private static bool ContainsOutOfMemoryException(Exception ex)
        {
            while (ex != null)
            {
                if (ex is OutOfMemoryException)
                    return true;
                if (ex is AggregateException aggregateException)
                {
                    foreach (var exception in aggregateException.InnerExceptions)
                    {
                        if (ContainsOutOfMemoryException(exception))
                            return true;
                    }
                    return false;
                }
                ex = ex.InnerException;
            }
            return false;
        }

        public static void ReleaseSentry()
        {
            if (_isSentryInitialized)
            {
                SentrySdk.Close();
            }
            _isSentryInitialized = false;
        }
        
    }
}
