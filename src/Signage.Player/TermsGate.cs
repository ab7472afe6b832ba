using System.Reflection;

namespace Signage.Player;

/// <summary>Shows the terms of use unless this terms version was already accepted.</summary>
public static class TermsGate
{
    /// <summary>The running program's version, as recorded with an acceptance.</summary>
    public static string CurrentAppVersion() =>
        (Assembly.GetEntryAssembly() ?? typeof(TermsGate).Assembly).GetName().Version?.ToString() ?? "0.0.0.0";

    /// <summary>
    /// True when <paramref name="termsVersion"/> is already recorded, or the dialog was agreed
    /// to (and the acceptance recorded); false when declined. A failed write throws.
    /// </summary>
    public static bool EnsureAccepted(
        TermsAcceptanceStore store,
        Func<bool> showDialog,
        Func<DateTimeOffset> now,
        string appVersion,
        string termsVersion)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(showDialog);
        ArgumentNullException.ThrowIfNull(now);
        if (store.Decide(termsVersion) == TermsDecision.Skip)
        {
            return true;
        }
        if (!showDialog())
        {
            return false;
        }
        store.RecordAcceptance(now(), appVersion, termsVersion);
        return true;
    }
}
