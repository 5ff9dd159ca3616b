/*
 * Carries a LicenseCode with a message and an optional file name; Ok is true only for LIC_OK, and
 * ToString formats all three for logs.
 */
namespace ZaltaVan.App.Service.Licensing;

public readonly record struct LicenseResult(LicenseCode Code, string Message, string? File = null)
{
    public bool Ok => Code == LicenseCode.LIC_OK;

    public static LicenseResult OkResult()
    {
        return new LicenseResult(LicenseCode.LIC_OK, "OK");
    }

    public override string ToString()
    {
        return $"[{Code}] {Message}" + (File != null ? $" (file: {File})" : "");
    }
}
