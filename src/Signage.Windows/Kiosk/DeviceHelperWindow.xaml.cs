using System.Runtime.Versioning;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Signage.Player;
using Signage.Player.DeviceSetup;

namespace Signage.Windows.Kiosk;

/// <summary>
/// The confirmation window the elevated helper shows: it explains what is
/// about to change and asks before doing it.
///
/// The password is cleared as soon as the setup has finished with it, and the
/// window never writes it anywhere.
/// </summary>
[SupportedOSPlatform("windows")]
public partial class DeviceHelperWindow : Window
{
    private readonly RotatingFileLogger _log;
    /// <summary>
    /// Exactly one of _plan and _state is set, and that decides whether Apply configures or undoes.
    /// </summary>
    private readonly DedicatedDevicePlan? _plan;
    private readonly DeviceSetupState? _state;
    private readonly bool _deleteAccount;

    /// <summary>The outcome. A cancelled window reports failure by default, so a
    /// close by any other route never looks like a success.</summary>
    public DeviceSetupResult Result { get; private set; } =
        DeviceSetupResult.Failed("cancelled",
            "The setup helper was closed, so nothing on this PC was changed.");

    /// <summary>The configure confirmation.</summary>
    public DeviceHelperWindow(DedicatedDevicePlan plan, RotatingFileLogger log)
        : this(log)
    {
        _plan = plan ?? throw new ArgumentNullException(nameof(plan));
        TitleText.Text = "Set this PC up as a dedicated screen";
        ExplainText.Text = Describe(plan);
        AccountText.Text = string.IsNullOrWhiteSpace(plan.AccountName)
            ? "(none)" : plan.AccountName;
        ApplyButton.Content = "Apply";

        // Without a prompt the password section stays collapsed and ConfigureAsync gets a null
        // password.
        if (!plan.NeedsAccountPasswordPrompt) return;

        PasswordSection.Visibility = Visibility.Visible;
        if (plan.RequiresAccountPassword)
        {
            // Offer one, so choosing never means typing one; the person can see
            // it and write it down before applying.
            PasswordEntry.Password = AccountPassword.Generate(20);
            PasswordHint.Text =
                "A strong password is filled in for you, and you can replace it. "
                + "Write it down somewhere safe if you want to sign in to this account "
                + "yourself later. Windows keeps it in its own protected secret store; "
                + "Adaptive Solo does not keep a copy anywhere.";
        }
        else
        {
            PasswordHint.Text =
                "Type the existing Windows password for that account. Windows keeps "
                + "it in its own protected secret store; Adaptive Solo does not keep "
                + "a copy anywhere.";
        }
    }

    /// <summary>The undo confirmation, for a previously recorded state.</summary>
    public DeviceHelperWindow(DeviceSetupState state, bool deleteAccount, RotatingFileLogger log)
        : this(log)
    {
        _state = state ?? throw new ArgumentNullException(nameof(state));
        _deleteAccount = deleteAccount;
        TitleText.Text = "Undo the dedicated screen setup";
        // The account is said to be deleted only when deletion was asked for and the state records
        // the account as created by setup.
        ExplainText.Text =
            "This puts the automatic sign-in, kiosk mode, screen saver, power and "
            + "scheduled-task settings back exactly as they were before Adaptive Solo "
            + "changed them." + (deleteAccount && state.AccountCreatedByUs
                ? " The Windows account setup created will also be deleted."
                : " No Windows account will be deleted.");
        AccountText.Text = state.AccountName ?? "(none)";
        ApplyButton.Content = "Undo the setup";
    }

    /// <summary>
    /// Every public constructor chains here, so InitializeComponent runs before they touch the
    /// named controls.
    /// </summary>
    private DeviceHelperWindow(RotatingFileLogger log)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
        InitializeComponent();
    }

    /// <summary>
    /// Plain words about what is about to change.
    /// </summary>
    public static string Describe(DedicatedDevicePlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        string account = string.IsNullOrWhiteSpace(plan.AccountName)
            ? "the screen's account" : plan.AccountName;
        // Any mode not listed gets the start-at-sign-in wording.
        return plan.Mode switch
        {
            DedicatedDeviceMode.Kiosk =>
                $"Windows will sign \"{account}\" in by itself after every restart and "
                + "give it Adaptive Solo and nothing else through Assigned Access: no "
                + "desktop, no Start menu, no taskbar. Sleep, the display timeout and "
                + "the lock screen are turned off on mains power, and the player is set "
                + "to start for that account.",
            DedicatedDeviceMode.AutoSignIn =>
                $"Windows will sign \"{account}\" in by itself after every restart and "
                + "open Adaptive Solo full screen. Sleep, the display timeout and the "
                + "lock screen are turned off on mains power.",
            _ => "Adaptive Solo will be set to start when you sign in to Windows. "
                 + "Nothing else is changed.",
        };
    }

    private void OnShowPasswordChanged(object sender, RoutedEventArgs e)
    {
        // Move the text between the two boxes rather than swapping controls, so
        // toggling visibility never drops what has been typed.
        if (ShowPasswordBox.IsChecked == true)
        {
            // After a toggle only one of the two boxes holds the text, so ReadPassword reads
            // whichever matches the checkbox.
            PasswordPlainEntry.Text = PasswordEntry.Password;
            PasswordEntry.Clear();
            PasswordPlainEntry.Visibility = Visibility.Visible;
            PasswordEntry.Visibility = Visibility.Collapsed;
        }
        else
        {
            PasswordEntry.Password = PasswordPlainEntry.Text;
            PasswordPlainEntry.Clear();
            PasswordPlainEntry.Visibility = Visibility.Collapsed;
            PasswordEntry.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Copies the typed password into an array for the helper. The caller
    /// clears it once the setup has finished with it; SecureChars.ToCharArray
    /// zeroes the unmanaged buffer it reads through.
    /// </summary>
    private char[] ReadPassword()
    {
        // While shown, PasswordEntry has been cleared, so the plain box is the only copy.
        if (ShowPasswordBox.IsChecked == true)
            return PasswordPlainEntry.Text.ToCharArray();
        using SecureString secure = PasswordEntry.SecurePassword;
        return SecureChars.ToCharArray(secure);
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();

    private async void OnApply(object sender, RoutedEventArgs e)
    {
        // One attempt per window, unless the password was rejected.
        ApplyButton.IsEnabled = false;
        CancelButton.IsEnabled = false;
        StatusText.Text = "Working...";

        char[]? password = null;
        try
        {
            var configurator = new DeviceConfigurator(_log);
            // An undo window never reads a password.
            if (_state is { } state)
            {
                // ConfigureAwait(true) resumes on the UI thread, which the status, box clearing
                // and Close below require.
                Result = await configurator
                    .UnconfigureAsync(state, _deleteAccount, CancellationToken.None)
                    .ConfigureAwait(true);
            }
            else if (_plan is { } plan)
            {
                // The password is validated before any change is made; a rejected one re-enables
                // both buttons and leaves the window open for another try.
                if (plan.NeedsAccountPasswordPrompt)
                {
                    password = ReadPassword();
                    var problems = plan.RequiresAccountPassword
                        ? AccountPassword.ValidateForNewAccount(password)
                        : AccountPassword.ValidateForExistingAccount(password);
                    if (problems.Count > 0)
                    {
                        StatusText.Text = string.Join(" ", problems);
                        ApplyButton.IsEnabled = true;
                        CancelButton.IsEnabled = true;
                        // Returning inside try still runs the finally, so the rejected password
                        // array is cleared too.
                        return;
                    }
                }
                Result = await configurator.ConfigureAsync(plan, password, CancellationToken.None)
                    .ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            _log.Write("device", "the helper window failed: " + ex.Message);
            // Any exception becomes a failed result, so the window still closes and the entry
            // point still writes a result.
            Result = DeviceSetupResult.Failed("setup",
                "Setup could not finish. The details are in the player log.");
        }
        finally
        {
            if (password is not null) Array.Clear(password);
        }

        // Wipe the visible copy too, now the outcome is known.
        PasswordEntry.Clear();
        PasswordPlainEntry.Clear();
        // Closing ends ShowDialog in the entry point, which then writes Result.
        Close();
    }
}
