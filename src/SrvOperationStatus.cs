/*
 * Operation status codes where zero means success.
 */
namespace ZaltaVan.App.Service
{
#nullable enable

    public enum SrvOperationStatus
    {
        SrvSuccess = 0x0,
        /// <summary>
        /// unchecked is needed because 0xC00F0001 exceeds int.MaxValue; the cast wraps it to a
        /// negative int, so every failure member here is negative.
        /// </summary>
        SrvStatusUnsuccessful = unchecked((int)0xC00F0001),
        SrvOperationCanceled = unchecked((int)0xC00F0002),
        SrvAlreadyConnected = unchecked((int)0xC00F0003),
        SrvInvalidStatus = unchecked((int)0xC00F0004),
        SrvNotConnected = unchecked((int)0xC00F0005),
        SrvInvalidParameter = unchecked((int)0xC00F0006),
        SrvInternalError = unchecked((int)0xC00F0007),
        SrvProfileNotFound = unchecked((int)0xC00F0008)
    }
}
