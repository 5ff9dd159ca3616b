namespace ZaltaVan.App.Service.External.HttpProgress
{
    using System;
#nullable enable
    /// <summary>
    /// The -1 sentinels for unknown size must be checked before using ExpectedBytes or
    /// PercentComplete in arithmetic or display.
    /// </summary>
    public interface ICopyProgress
    {
        /// <summary>
        /// The total bytes transferred per second
        /// </summary>
        long BytesPerSecond { get; }
        /// <summary>
        /// The number of bytes that have been transferred
        /// </summary>
        long BytesTransferred { get; }

        /// <summary>
        /// The expected number of bytes, or -1 if not known
        /// </summary>
        long ExpectedBytes { get; }

        /// <summary>
        /// The percent complete, or -1 if not known
        /// </summary>
        double PercentComplete { get; }

        /// <summary>
        /// The total time for the transfer to complete
        /// </summary>
        TimeSpan TransferTime { get; }
    }
}
