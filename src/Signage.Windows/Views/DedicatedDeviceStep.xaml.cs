using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Signage.Core.Contracts;
using Signage.Player;
using Signage.Player.DeviceSetup;
using Signage.Windows.Kiosk;

namespace Signage.Windows.Views;

/// <summary>
/// Lets an installer choose how this PC is set up - plain desktop, automatic sign-in, or
/// full kiosk with Assigned Access - and saves that choice.
/// </summary>
public partial class DedicatedDeviceStep : UserControl
{
    public const string DefaultAccountName = "AdaptiveSign";

    private readonly CancellationTokenSource _cts = new();
    private AppServices? _services;
    private IWindowsKioskController? _kiosk;
    private KioskCapabilities? _capabilities;
    private bool _applied;

    public DedicatedDeviceStep()
    {
        InitializeComponent();
        AccountNameBox.Text = DefaultAccountName;
    }

    public event EventHandler<DedicatedDeviceMode>? ModeChanged;

    /// <summary>What the installer has chosen.</summary>
    public DedicatedDeviceMode SelectedMode =>
        ModeKioskRadio.IsChecked == true ? DedicatedDeviceMode.Kiosk :
        ModeAutoSignInRadio.IsChecked == true ? DedicatedDeviceMode.AutoSignIn :
        DedicatedDeviceMode.None;

    /// <summary>
    /// Detects the Windows edition once, up front, and writes the honest one-line note. An
    /// edition that cannot report its own name is treated as unable to run Assigned Access at
    /// all.
    /// </summary>
    public async Task InitializeAsync(AppServices services, IWindowsKioskController kiosk, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(kiosk);
        _services = services;
        _kiosk = kiosk;

        try
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread, which the control
            // updates below need.
            _capabilities = await kiosk.DetectCapabilitiesAsync(ct).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            services.Log.Write("setup", $"edition detection failed: {ex.Message}");
        }

        EditionNote.Text = BuildEditionNote(_capabilities);
        // The XAML pre-selects automatic sign-in, so disabling this radio never leaves a disabled
        // choice selected.
        ModeKioskRadio.IsEnabled = _capabilities?.AssignedAccessEligible ?? false;
        UpdateVisibility();
    }

    /// <summary>
    /// One honest line about what this PC can and cannot do. Pro, Enterprise and Education get
    /// the recommended setup; anyone else is told that kiosk mode is not available and still gets
    /// automatic sign-in, which does work on every edition.
    /// </summary>
    public static string BuildEditionNote(KioskCapabilities? capabilities)
    {
        if (capabilities is null)
        {
            return "The Windows edition on this PC could not be read, so kiosk mode is " +
                   "switched off here. Automatic sign-in still works on every edition.";
        }
        if (!capabilities.AssignedAccessEligible)
        {
            return $"This PC runs {capabilities.WindowsEditionName}, which does not include " +
                   "Assigned Access, so kiosk mode is not available. Automatic sign-in gives " +
                   "you a screen that comes back on its own after a reboot.";
        }
        if (!capabilities.ShellLauncherEligible)
        {
            return $"This PC runs {capabilities.WindowsEditionName}. Kiosk mode is available " +
                   "through Assigned Access.";
        }
        return $"This PC runs {capabilities.WindowsEditionName}. Kiosk mode is available " +
               "through Assigned Access. This edition also has Shell Launcher, which replaces " +
               "the whole Windows shell. Adaptive Solo does not set that up.";
    }

    /// <summary>
    /// Ignores the <c>Checked</c> events raised while InitializeComponent is still running;
    /// <see cref="InitializeAsync"/> seeds the UI at startup via its own
    /// <c>UpdateVisibility()</c> call.
    /// </summary>
    private void OnModeChanged(object sender, RoutedEventArgs e)
    {
        // RadioButtons raise Checked while InitializeComponent runs, before the named parts they
        // touch are all assigned.
        if (!IsInitialized)
        {
            return;
        }
        UpdateVisibility();
        ModeChanged?.Invoke(this, SelectedMode);
    }

    private void UpdateVisibility()
    {
        bool dedicated = SelectedMode != DedicatedDeviceMode.None;
        AccountCard.Visibility = dedicated ? Visibility.Visible : Visibility.Collapsed;
        ApplyCard.Visibility = dedicated ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void OnApply(object sender, RoutedEventArgs e)
    {
        if (_services is null)
        {
            return;
        }

        // The process path itself, never a hard-coded install directory. This is the player's
        // own executable because the PC boots straight into the player.
        string? executablePath = Environment.ProcessPath;

        var plan = new DedicatedDevicePlan(
            SelectedMode,
            AccountNameBox.Text?.Trim(),
            CreateAccountBox.IsChecked == true,
            DevicePowerOptions.AlwaysOn,
            executablePath ?? string.Empty,
            "AdaptiveSolo Player");

        // Validate BEFORE asking for confirmation, so a bad input never triggers a
        // UAC prompt at all.
        DedicatedDeviceValidation validation = plan.Validate(
            _capabilities ?? new KioskCapabilities(false, false, "Unknown Windows edition"));
        if (!validation.IsValid)
        {
            ApplyStatus.Text = string.Join("  ", validation.Errors);
            return;
        }

        // Disabled for the whole elevated run so a second click cannot start a second setup; the
        // finally block always re-enables it.
        ApplyButton.IsEnabled = false;
        ApplyStatus.Text = "Waiting for administrator permission, then for the setup window...";
        try
        {
            // DeviceSetupLauncher is the one piece of this install that crosses a privilege
            // boundary.
            DeviceSetupResult result = await new DeviceSetupLauncher(_services.Log)
                .ApplyAsync(plan, _cts.Token).ConfigureAwait(true);
            // Recorded before PersistStateAsync, which does nothing unless this is true.
            _applied = result.Succeeded;
            string extra = validation.Notes.Count > 0
                ? Environment.NewLine + string.Join(Environment.NewLine, validation.Notes)
                : string.Empty;
            ApplyStatus.Text = (result.Succeeded
                    ? "This PC is set up as a dedicated screen." + Environment.NewLine
                    : "Some steps did not finish." + Environment.NewLine)
                + result.Summary + extra;
            // Runs after the status text is set, so a failure to copy the state only reaches the
            // log and never replaces the result shown.
            await PersistStateAsync(plan).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            ApplyStatus.Text = string.Empty;
        }
        finally
        {
            ApplyButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Copies the elevated side's <see cref="DeviceSetupState"/> file into the player's own
    /// settings.
    /// </summary>
    private async Task PersistStateAsync(DedicatedDevicePlan plan)
    {
        // Only a successful run is copied; a partial run leaves the player settings unchanged.
        if (_services is null || !_applied)
        {
            return;
        }
        try
        {
            string machine = DeviceSetupState.MachineStatePath;
            // A missing state file is not an error; nothing is copied.
            if (!File.Exists(machine))
            {
                return;
            }
            DeviceSetupState? state = DeviceSetupState.FromJson(
                await File.ReadAllTextAsync(machine, _cts.Token).ConfigureAwait(false));
            if (state is not null)
            {
                await new DeviceSetupStateStore(_services.Settings).SaveAsync(state, _cts.Token)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _services.Log.Write("setup", $"could not copy the device state for {plan.Mode}: {ex.Message}");
        }
    }

    protected override void OnVisualParentChanged(DependencyObject oldParent)
    {
        base.OnVisualParentChanged(oldParent);
        // Losing the visual parent cancels any pending setup wait and state copy; the source is
        // never reset, so later applies on this instance start out cancelled.
        if (VisualParent is null)
        {
            _cts.Cancel();
        }
    }
}
