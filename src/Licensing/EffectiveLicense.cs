namespace ZaltaVan.App.Service.Licensing;

/// <summary>
/// Represents the final merged license. Holds the base (payload), the optional ACTIVE override,
/// and computed values consumed by the app.
/// </summary>
public sealed class EffectiveLicense
{
    /// <summary>The base license (FILE/MSP) this license is derived from.</summary>
    public LicenseRecord Base { get; }

    /// <summary>Effective contract end (null = no expiry). Overridable by ACTIVE.</summary>
    public DateOnly? EffectiveContractUntil { get; }

    /// <summary>Effective seats (≥1). Overridable by ACTIVE.</summary>
    public int EffectiveSeats { get; }

    /// <summary>Seat metric: Peak | Concurrent. Overridable by ACTIVE.</summary>
    public SeatMetric Metric { get; }

    /// <summary>
    /// Indicates the license is outside its effective validity window (contract end passed).
    /// Note: callers should combine this with kind-specific policy (see <see cref="IsRuntimeAllowed"/>).
    /// </summary>
    public bool IsExpired
    {
        get
        {
            var until = EffectiveContractUntil;
            var today = DateOnly.FromDateTime(DateTime.UtcNow);
            // A null end never expires. The end date itself still counts as valid; expiry starts
            // on the next UTC day.
            return until is not null && until < today;
        }
    }

    /// <summary>
    /// Only the seat count is normalised; the end date and metric are stored as given.
    /// </summary>
    internal EffectiveLicense(
        LicenseRecord @base,
        DateOnly? effectiveContractUntil,
        int seats,
        SeatMetric metric)
    {
        Base = @base;
        EffectiveContractUntil = effectiveContractUntil;
        // Seats are clamped to at least 1, so 0 or -5 become 1.
        EffectiveSeats = Math.Max(1, seats);
        Metric = metric;
    }

    /// <summary>
    /// Determines whether a build dated <paramref name="buildReleaseDate"/> is permitted by the
    /// license’s effective contract end. If no contract end is set, any build is allowed.
    /// </summary>
    public bool IsBuildAllowed(DateOnly buildReleaseDate) =>
        EffectiveContractUntil is null || buildReleaseDate <= EffectiveContractUntil.Value;

    /// <summary>
    /// Determines whether running the app today is permitted, considering license kind.
    /// Semantics:
    ///  - Perpetual: ALWAYS Allow for runtime (app keeps working).
    ///  - Subscription: Allow only if today ≤ EffectiveContractUntil; null contract end → Deny.
    /// </summary>
    public bool IsRuntimeAllowed(DateOnly todayUtc)
    {
        var kind = Base.Kind;
        var until = EffectiveContractUntil;

        // Unlike IsExpired, a Subscription with no end date is denied. Perpetual and any other
        // kind always run, whatever the date.
        return kind switch
        {
            LicenseKind.Perpetual => true,
            LicenseKind.Subscription => until is not null && todayUtc <= until.Value,
            _ => true
        };
    }

    /// <summary>
    /// Returns a human‑readable summary about validity today (UTC), aware of kind.
    /// </summary>
    public string GetSummary(DateOnly todayUtc)
    {
        var until = EffectiveContractUntil;
        var kind = Base.Kind;

        // When an end date is set, this uses the same inclusive boundary as IsRuntimeAllowed, so
        // the text matches the runtime decision.
        return kind switch
        {
            LicenseKind.Perpetual =>
                until is null
                    ? "Perpetual — Updates entitlement: unknown"
                    : (todayUtc <= until.Value
                        ? $"Perpetual — Updates active until {until}"
                        : $"Perpetual — Updates expired on {until}"),

            LicenseKind.Subscription =>
                until is null
                    ? "Subscription — Validity: unknown"
                    : (todayUtc <= until.Value
                        ? $"Subscription — Valid until {until}"
                        : $"Subscription — Expired on {until}"),

            _ => "Overlay-only — See base licence"
        };
    }

    /// <summary>
    /// Summary using the current UTC date.
    /// </summary>
    public string Summary => GetSummary(DateOnly.FromDateTime(DateTime.UtcNow));
}
