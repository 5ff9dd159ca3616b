/*
 * Enumerates update manager phases; None is the zero default.
 */
namespace ZaltaVan.App.Service.Update
{
#nullable enable
    public enum UpdateManagerState
    {
        None,
        CheckingForUpdate,
        DownloadingUpdate,
        InstallingUpdate
    }
}
