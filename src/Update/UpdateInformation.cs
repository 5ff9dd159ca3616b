/*
 * Holds the result of an update check that found a newer version, as filled in by UpdateManager.
 */
namespace ZaltaVan.App.Service.Update;

public class UpdateInformation
{
    public Version? NewVersion { get; set; }
    public string? ReleaseNotes { get; set; }
    public string? ReleaseNotesUrl { get; set; }
    public string? UpdateUrl { get; set; }
    public long FileSize { get; set; }
}
