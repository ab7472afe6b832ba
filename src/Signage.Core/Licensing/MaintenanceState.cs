namespace Signage.Core.Licensing;

/// <summary>
/// The Maintenance-expiry notice window: a Maintenance entitlement lapsing within this many days of
/// now reads as <see cref="MaintenanceStatus.EndingSoon"/>.
/// </summary>
public sealed record MaintenanceState(
    MaintenanceStatus Status,
    DateTimeOffset? ThroughUtc,
    int DaysRemaining)
{
    public const int NoticeWindowDays = 30;

    public bool IsUnderMaintenance => Status is MaintenanceStatus.Active or MaintenanceStatus.EndingSoon;

    /// <summary>
    /// Derives the display posture from the license's <c>updatesUntilUtc</c>. This method performs
    /// no signature or identity checks of its own; it only classifies the already-trusted cap date.
    /// </summary>
    public static MaintenanceState Evaluate(bool isLicensed, DateTimeOffset? updatesUntilUtc, DateTimeOffset nowUtc)
    {
        if (!isLicensed)
        {
            return Unlicensed;
        }
        // No cap means updates are not limited, so the state is Active with DaysRemaining 0.
        if (updatesUntilUtc is not { } throughUtc)
        {
            return new MaintenanceState(MaintenanceStatus.Active, null, 0);
        }

        var remaining = throughUtc - nowUtc;
        // Exactly zero time left already counts as lapsed.
        if (remaining <= TimeSpan.Zero)
        {
            return new MaintenanceState(MaintenanceStatus.Lapsed, throughUtc, 0);
        }

        // Partial days round up: 29.2 days left gives 30, which is EndingSoon, and 30.1 gives 31,
        // which is Active.
        var daysRemaining = (int)Math.Ceiling(remaining.TotalDays);
        return daysRemaining <= NoticeWindowDays
            ? new MaintenanceState(MaintenanceStatus.EndingSoon, throughUtc, daysRemaining)
            : new MaintenanceState(MaintenanceStatus.Active, throughUtc, daysRemaining);
    }

    public static MaintenanceState Unlicensed { get; } = new(MaintenanceStatus.Unlicensed, null, 0);
}
