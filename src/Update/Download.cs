/*
 * Plain classes that System.Text.Json fills from per-platform entries. Download holds a string for
 * each Windows architecture and FileSizes a 64-bit size, each mapped from its snake_case JSON key.
 */
using System.Text.Json.Serialization;

namespace ZaltaVan.App.Service.Update;

public class Download
{
    [JsonPropertyName("windows_x64")]
    public string windowsx64 { get; set; }

    [JsonPropertyName("windows_x32")]
    public string windowsx32 { get; set; }

    [JsonPropertyName("windows_arm64")]
    public string windowsarm64 { get; set; }
}

public class FileSizes
{
    [JsonPropertyName("windows_x64")]
    public long windowsx64 { get; set; }

    [JsonPropertyName("windows_x32")]
    public long windowsx32 { get; set; }

    [JsonPropertyName("windows_arm64")]
    public long windowsarm64 { get; set; }
}
