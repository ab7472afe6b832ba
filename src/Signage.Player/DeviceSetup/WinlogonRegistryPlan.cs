using System;
using System.Collections.Generic;
using System.Linq;

namespace Signage.Player.DeviceSetup;

/// <summary>
/// Plans the Winlogon auto-sign-in registry writes. The password value is
/// only named here; its secret is never carried by these changes.
/// </summary>
public static class WinlogonRegistryPlan
{
    /// <summary>Winlogon's Local Machine key, relative to the hive root.</summary>
    public const string WinlogonKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";

    /// <summary>The key name a caller resolves to the dedicated account's own SID.</summary>
    public const string DesktopKey = @"{accountSid}\Control Panel\Desktop";

    /// <summary>
    /// The value name Winlogon reads as the auto-sign-in password.
    /// </summary>
    public const string DefaultPasswordValueName = "DefaultPassword";

    /// <summary>
    /// The autologon and console-lock writes. The password value is present
    /// here only as its <i>name</i>, with no value.
    /// </summary>
    /// <param name="accountName">The dedicated account the device signs in as.</param>
    /// <param name="disableScreenSaverAndLock">
    /// When <see langword="true"/>, also writes the logged-in desktop's own
    /// per-user screen-saver policy.
    /// </param>
    public static IReadOnlyList<RegistryValueChange> BuildAutoSignIn(
        string accountName, bool disableScreenSaverAndLock)
    {
        // A whitespace-only name is rejected, and the stored name is trimmed, so " kiosk " is
        // written as "kiosk".
        ArgumentException.ThrowIfNullOrWhiteSpace(accountName);
        var changes = new List<RegistryValueChange>
        {
            new(RegistryRoot.LocalMachine, WinlogonKey, "AutoAdminLogon", "1"),
            new(RegistryRoot.LocalMachine, WinlogonKey, "DefaultUserName", accountName.Trim()),
            new(RegistryRoot.LocalMachine, WinlogonKey, "DefaultDomainName", "."),
            new(RegistryRoot.LocalMachine, WinlogonKey, DefaultPasswordValueName, null),
        };

        if (disableScreenSaverAndLock)
        {
            // These use the DesktopKey placeholder, so {accountSid} must be replaced with the
            // account's SID before writing under Users.
            changes.Add(new RegistryValueChange(RegistryRoot.Users, DesktopKey, "ScreenSaveActive", "0"));
            changes.Add(new RegistryValueChange(RegistryRoot.Users, DesktopKey, "ScreenSaverIsSecure", "0"));
            changes.Add(new RegistryValueChange(RegistryRoot.Users, DesktopKey, "ScreenSaveTimeOut", "0"));
        }

        return changes;
    }

    /// <summary>
    /// Clears a recorded value whose name identifies a password, so the
    /// secret is never echoed; any other recorded value is returned as is.
    /// </summary>
    public static RegistryValueChange SanitizePreviousValue(RegistryValueChange recorded)
    {
        ArgumentNullException.ThrowIfNull(recorded);
        // A case-insensitive substring match, so "DefaultPassword" and "AutoLogonPASSWORD" both
        // count.
        if (!recorded.ValueName.Contains("password", StringComparison.OrdinalIgnoreCase))
        {
            return recorded;
        }

        // The with copy keeps the root, key and name and clears only the value.
        return recorded with { Value = null };
    }

    /// <summary>
    /// Whether a batch of already-built changes writes (rather than deletes)
    /// any registry value whose name identifies a password.
    /// </summary>
    public static bool ContainsPasswordValue(IEnumerable<RegistryValueChange> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Deleting a password value is allowed; only a non-delete change with a password-like name
        // counts.
        return values.Any(v =>
            v.ValueName.Contains("password", StringComparison.OrdinalIgnoreCase) && !v.IsDelete);
    }
}
