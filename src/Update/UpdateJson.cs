/*
 * Deserialized root of the update feed. Only the first releases entry is read to choose the
 * installer URL and size for this machine's architecture, and DumpString renders the whole feed
 * for the log.
 */
using ZaltaVan.Core.Native;
using System.Text.Json.Serialization;

namespace ZaltaVan.App.Service.Update;

public class UpdateJson
{
    [JsonPropertyName("latest_version")] public string? latest_version { get; set; }

    [JsonPropertyName("release_date")] public string? release_date { get; set; }

    [JsonPropertyName("minimum_supported_version")]
    public string? minimum_supported_version { get; set; }

    [JsonPropertyName("releases")] public List<Release>? releases { get; set; }

    /// <summary>
    /// The "releases=null" line ends without a newline, unlike the other lines.
    /// </summary>
    public string DumpString()
    {
        var result = $"latest_version={latest_version}\n" +
                     $"release_date={release_date}\n" +
                     $"minimum_supported_version={minimum_supported_version}\n";
        if (releases != null)
        {
            result += $"releases[{releases.Count}]=\n";
            var index = 0;
            foreach (var release in releases)
            {
                result += $"\trelease[{index}]\n" + release.DumpString();
                index++;
            }
        }
        else
        {
            result += $"releases=null";
        }

        return result;
    }

    /// <summary>
    /// Is64BitOperatingSystem tests the OS, not the process, so a 32-bit process on 64-bit Windows
    /// still gets a 64-bit build. The result is null when releases or download is null; a present
    /// but empty releases list throws on the [0] index.
    /// </summary>
    public string? GetUpdateUrl()
    {
        // on arm64 system we have to query arm build
        if (Environment.Is64BitOperatingSystem)
        {
            if (ArchitectureInfo.IsArm64()) return releases?[0].download?.windowsarm64;
            return releases?[0].download?.windowsx64;
        }

        return releases?[0].download?.windowsx32;
    }
    
    public long GetUpdateSize()
    {
        // Stays 0 when releases or fileSizes is missing, and ValidateDownloadedFile skips its size
        // check for 0.
        long result = 0;
        if (Environment.Is64BitOperatingSystem)
        {
            if (!ArchitectureInfo.IsArm64())
            {
                if (releases?[0].fileSizes?.windowsx64 != null)
                {
                    result = releases[0].fileSizes!.windowsx64;
                }
            }
            else
            {
                if (releases?[0].fileSizes?.windowsarm64 != null)
                {
                    result = releases[0].fileSizes!.windowsarm64;
                }
            }
        }
        else
        {
            if (releases?[0].fileSizes?.windowsx32 != null)
            {
                result = releases[0].fileSizes!.windowsx32;
            }
        }

        return result;
    }
}
