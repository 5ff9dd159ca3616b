/*
 * Declares the handler signature for update-download completion notifications.
 */
namespace ZaltaVan.App.Service.Update
{
#nullable enable
    public delegate void UpdateDownloadCompletedEventHandler(object sender, UpdateDownloadCompletedEventArgs e);
}
