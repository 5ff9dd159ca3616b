/*
 * Holds one license as read from JSON: raw string properties mirror the JSON names, and JsonIgnore
 * properties parse them into enums and dates on every read. Unknown or missing text maps to fixed
 * defaults instead of failing, so a record always yields a Kind, a Metric and a
 * PostContractPolicy. CanonicalJson, Key and FileName are kept out of the JSON; AddLicense sets
 * FileName.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace ZaltaVan.App.Service.Licensing;

public sealed class LicenseRecord
{
    /// <summary>
    /// Stays 1 when the JSON omits the field.
    /// </summary>
    [JsonPropertyName("schema")] public int Schema { get; set; } = 1;

    [JsonPropertyName("product_id")] public string ProductId { get; set; }

    [JsonPropertyName("owner")] public string Owner { get; set; }

    [JsonPropertyName("license_id")] public string LicenseId { get; set; }

    [JsonPropertyName("license_type")] public string LicenseTypeRaw { get; set; }

    [JsonPropertyName("contract_until")] public string? ContractUntilRaw { get; set; }

    [JsonPropertyName("post_contract_policy")]
    public string? PostContractPolicyRaw { get; set; }

    [JsonPropertyName("perpetual")] public bool? DeprecatedPerpetual { get; set; }

    [JsonPropertyName("updates_until")] public string? DeprecatedUpdatesUntil { get; set; }

    [JsonPropertyName("expires_at")] public string? DeprecatedExpiresAt { get; set; }

    [JsonPropertyName("parent_license_id")]
    public string? ParentLicenseId { get; set; }

    [JsonPropertyName("seats")] public int? Seats { get; set; }

    [JsonPropertyName("seats_delta")] public int? SeatsDelta { get; set; }

    [JsonPropertyName("metric")] public string? MetricRaw { get; set; }

    [JsonPropertyName("valid_from")] public string? ValidFromRaw { get; set; }

    [JsonPropertyName("sig")] public string? Sig { get; set; }

    [JsonIgnore] public string? CanonicalJson { get; set; }

    [JsonIgnore] public string? Key { get; set; }

    [JsonIgnore] public string? FileName { get; set; }

    /// <summary>
    /// Computed on each access, so changing LicenseTypeRaw changes Kind at once.
    /// </summary>
    [JsonIgnore] public LicenseKind Kind => ParseKind(LicenseTypeRaw);

    [JsonIgnore] public SeatMetric Metric => ParseMetric(MetricRaw);

    [JsonIgnore] public DateOnly? ContractUntil => ParseDate(ContractUntilRaw);

    [JsonIgnore] public PostContractPolicy? Policy => ParsePolicy(PostContractPolicyRaw);

    [JsonIgnore] public DateOnly? ValidFrom => ParseDate(ValidFromRaw);

    /// <summary>
    /// Compares against today's UTC date. A missing or unparsable end date counts as not expired,
    /// and a license is still valid on its end date, since only end &lt; today expires it.
    /// </summary>
    [JsonIgnore] public bool IsExpired => (ContractUntil ?? DateOnly.FromDateTime(DateTime.UtcNow)) < DateOnly.FromDateTime(DateTime.UtcNow);

    /// <summary>
    /// Unlike Policy, which gives null for blank text and ContinueNoUpdates for unknown text, this
    /// gives StopRuntime for both.
    /// </summary>
    [JsonIgnore]
    public PostContractPolicy PostContractPolicy => ParsePostContractPolicy(PostContractPolicyRaw);

    /// <summary>
    /// Trimmed and case-insensitive, so " Seat-Addon " gives SeatAddon; null or unrecognized text
    /// becomes Perpetual.
    /// </summary>
    public static LicenseKind ParseKind(string? s)
    {
        return s?.Trim().ToLowerInvariant() switch
        {
            "perpetual" => LicenseKind.Perpetual,
            "subscription" => LicenseKind.Subscription,
            "maintenance" => LicenseKind.Maintenance,
            "seat-addon" => LicenseKind.SeatAddon,
            _ => LicenseKind.Perpetual
        };
    }

    public static PostContractPolicy? ParsePolicy(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return null;
        }

        return s.Trim().ToLowerInvariant() switch
        {
            "continue-no-updates" => PostContractPolicy.ContinueNoUpdates,
            "stop-runtime" => PostContractPolicy.StopRuntime,
            _ => PostContractPolicy.ContinueNoUpdates
        };
    }

    /// <summary>
    /// Null or unrecognized text becomes Reserved.
    /// </summary>
    public static SeatMetric ParseMetric(string? s)
    {
        return s?.Trim().ToLowerInvariant() switch
        {
            "named" => SeatMetric.Named,
            "concurrent" => SeatMetric.Concurrent,
            "device" => SeatMetric.Device,
            "site" => SeatMetric.Site,
            _ => SeatMetric.Reserved
        };
    }

    /// <summary>
    /// Accepts only the exact yyyy-MM-dd form with no surrounding spaces; a single-digit month or
    /// any time part returns null instead of throwing.
    /// </summary>
    public static DateOnly? ParseDate(string? ymd)
    {
        if (string.IsNullOrWhiteSpace(ymd))
        {
            return null;
        }

        return DateOnly.TryParseExact(ymd, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None,
                out var date)
            ? date
            : null;
    }

    public static PostContractPolicy ParsePostContractPolicy(string? s)
    {
        return s?.Trim().ToLowerInvariant() switch
        {
            "continue-no-updates" => PostContractPolicy.ContinueNoUpdates,
            "stop-runtime" => PostContractPolicy.StopRuntime,
            _ => PostContractPolicy.StopRuntime
        };
    }
}
