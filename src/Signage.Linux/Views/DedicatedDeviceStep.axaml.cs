/*
 * A setup step that lets the user pick between no dedicated-device mode and automatic sign-in,
 * shows or hides its account and apply cards to match, and on Apply either configures or reverts
 * automatic login through _autologin. InitializeAsync must run first, because it stores the
 * services that OnApply needs; until then Apply does nothing. Capability detection only feeds the
 * edition note text. The shared token source is cancelled when the control unloads, which stops an
 * apply still in progress.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Signage.Core.Contracts;
using Signage.Linux.Kiosk;
using Signage.Player;
using Signage.Player.DeviceSetup;

namespace Signage.Linux.Views;

public partial class DedicatedDeviceStep : UserControl
{
    public const string KioskUsername = "adaptivesolo-kiosk";
    private const string KioskSessionCommand = "/opt/valdetra/kiosk-session.sh";

    /// <summary>
    /// Cancelled in OnUnloaded and passed to each apply, so leaving the step cancels pending
    /// configuration work.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private readonly GreetdAutologinConfigurator _autologin = new();

    /// <summary>
    /// Assigned in the constructor from the named XAML controls; the null-forgiving initializers
    /// only satisfy nullable analysis.
    /// </summary>
    private RadioButton _modeNoneRadio = null!;
    private RadioButton _modeAutoSignInRadio = null!;
    private TextBlock _editionNote = null!;
    private Border _accountCard = null!;
    private Border _applyCard = null!;
    private Button _applyButton = null!;
    private TextBlock _applyStatus = null!;
    private AppServices? _services;
    private IWindowsKioskController? _kiosk;

    public DedicatedDeviceStep()
    {
        InitializeComponent();
        _modeNoneRadio = this.FindControl<RadioButton>("ModeNoneRadio")!;
        _modeAutoSignInRadio = this.FindControl<RadioButton>("ModeAutoSignInRadio")!;
        _editionNote = this.FindControl<TextBlock>("EditionNote")!;
        _accountCard = this.FindControl<Border>("AccountCard")!;
        _applyCard = this.FindControl<Border>("ApplyCard")!;
        _applyButton = this.FindControl<Button>("ApplyButton")!;
        _applyStatus = this.FindControl<TextBlock>("ApplyStatus")!;
    }

    /// <summary>
    /// Raised with the newly selected mode after the cards have been shown or hidden to match it.
    /// </summary>
    public event EventHandler<DedicatedDeviceMode>? ModeChanged;

    /// <summary>
    /// Any state other than an explicitly checked auto-sign-in radio, including a null IsChecked,
    /// counts as None.
    /// </summary>
    public DedicatedDeviceMode SelectedMode =>
        _modeAutoSignInRadio?.IsChecked == true ? DedicatedDeviceMode.AutoSignIn : DedicatedDeviceMode.None;

    public async Task InitializeAsync(AppServices services, IWindowsKioskController kiosk, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(kiosk);
        _services = services;
        _kiosk = kiosk;

        KioskCapabilities? capabilities = null;
        // A detection failure is logged and leaves capabilities null instead of aborting the step;
        // cancellation still propagates to the caller.
        try { capabilities = await kiosk.DetectCapabilitiesAsync(ct).ConfigureAwait(true); }
        catch (Exception ex) when (ex is not OperationCanceledException) { services.Log.Write("setup", $"capability detection failed: {ex.Message}"); }

        if (_editionNote != null)
        {
            _editionNote.Text = capabilities == null
                ? "This system's edition could not be identified. Automatic sign-in is still available."
                : $"This system runs {capabilities.WindowsEditionName}.";
        }

        UpdateVisibility();
    }

    private void OnModeChanged(object? sender, RoutedEventArgs e)
    {
        // Skipping a sender that is not checked means a switch between two radios wired to this
        // handler raises ModeChanged once, from the newly checked one.
        if (sender is RadioButton { IsChecked: not true }) return;
        UpdateVisibility();
        ModeChanged?.Invoke(this, SelectedMode);
    }

    private void UpdateVisibility()
    {
        var active = SelectedMode != DedicatedDeviceMode.None;
        if (_accountCard != null) _accountCard.IsVisible = active;
        if (_applyCard != null) _applyCard.IsVisible = active;
    }

    private async void OnApply(object? sender, RoutedEventArgs e)
    {
        // Returns silently until InitializeAsync has supplied services.
        if (_services == null || _applyButton == null || _applyStatus == null) return;

        // The button stays disabled for the whole run so a second click cannot start an
        // overlapping apply; finally re-enables it.
        _applyButton.IsEnabled = false;
        _applyStatus.Text = "Applying...";
        try
        {
            // Every mode other than AutoSignIn reverts the configuration, so choosing None
            // and applying restores it.
            var result = SelectedMode == DedicatedDeviceMode.AutoSignIn
                ? await ApplyAutoSignInAsync(_cts.Token).ConfigureAwait(true)
                : await _autologin.RevertAsync(_cts.Token).ConfigureAwait(true);

            // For two steps where the second failed, this shows the failure header, then "ok:
            // <message>" and "FAILED: <message>" on separate lines.
            _applyStatus.Text = (result.Succeeded
                    ? "This PC is set up as configured." + Environment.NewLine
                    : "Some steps did not finish -- see below." + Environment.NewLine) +
                string.Join(Environment.NewLine, result.Steps.Select(s => $"{(s.Succeeded ? "ok" : "FAILED")}: {s.Message}"));
        }
        catch (OperationCanceledException) { _applyStatus.Text = string.Empty; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // I/O and access-denied errors get a hint about root privileges on screen, and the
            // full exception is logged.
            _applyStatus.Text = $"Could not apply: {ex.Message}{Environment.NewLine}This step must be running as root to change /etc/greetd/config.toml.";
            _services.Log.Write("setup", $"dedicated-device apply failed: {ex}");
        }
        finally
        {
            _applyButton.IsEnabled = true;
        }
    }

    private Task<DeviceSetupResult> ApplyAutoSignInAsync(CancellationToken ct)
    {
        // The preflight runs synchronously before the configurator is called; if the display
        // manager is not ready, a single failed step is returned, with a default message when the
        // preflight gives none.
        var preflight = DisplayManagerPreflight.Check();
        if (!preflight.IsReady)
        {
            var failure = new List<DeviceSetupStepResult> { new("display-manager-preflight", false, preflight.Message ?? "greetd is not the active display manager.") };
            return Task.FromResult(new DeviceSetupResult(false, failure));
        }

        return _autologin.ConfigureAsync(KioskUsername, KioskSessionCommand, ct);
    }

    protected override void OnUnloaded(RoutedEventArgs e)
    {
        base.OnUnloaded(e);
        // Cancelling here stops an apply still running when the step leaves the visual tree.
        _cts.Cancel();
    }
}
