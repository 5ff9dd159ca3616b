/*
 * Maps one entry of the update feed's releases array from JSON and renders it for logging; every
 * member is nullable, so a missing key deserializes as null.
 */
using System.Text.Json.Serialization;

namespace ZaltaVan.App.Service.Update;

public class Release
{
    [JsonPropertyName("version")] public string? version { get; set; }

    [JsonPropertyName("release_date")] public string? release_date { get; set; }

    [JsonPropertyName("changes")] public List<string>? changes { get; set; }

    [JsonPropertyName("release_notes_html")]
    public string? release_notes_html { get; set; }

    [JsonPropertyName("release_notes_url")]
    public string? release_notes_url { get; set; }

    [JsonPropertyName("download")] public Download? download { get; set; }

    [JsonPropertyName("fileSizes")] public FileSizes? fileSizes { get; set; }

    /// <summary>
    /// Lines begin with two tabs so they nest under UpdateJson.DumpString's "\trelease[i]" header;
    /// changes, release_notes_html and fileSizes are left out of the text.
    /// </summary>
    public string DumpString()
    {
        var result = $"\t\tversion={version}\n" +
                     $"\t\trelease_date={release_date}\n" +
                     $"\t\trelease_notes_url={release_notes_url}\n";
        if (download is not null)
        {
            result += $"\t\tdownload:\n" +
                      $"\t\t\twindowsx64={download.windowsx64}\n" +
                      $"\t\t\twindowsx32={download.windowsx32}\n" +
                      $"\t\t\twindowsarm64={download.windowsarm64}\n";
        }
        else
        {
            result += $"\t\tdownload=null\n";
        }

        return result;
    }
}
