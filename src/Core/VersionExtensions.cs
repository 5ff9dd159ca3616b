namespace ZaltaVan.Core.Extensions;

public static class VersionExtensions
{
    /// <summary>
    /// Compares with missing parts taken as 0, so 1.2 equals 1.2.0.0.
    /// </summary>
    public static int CompareToEx(this Version version, Version other)
    {
        static Version Full(Version v) =>
            new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

        return Full(version).CompareTo(Full(other));
    }
}
