/*
 * Runs a seven-step first-run wizard that collects folder links, display, weather, PIN and
 * start-at-logon choices, then saves them through the player host. The constructor copies the
 * current settings into the controls and shows step 0. The Loaded handler fills the monitor list
 * and asks the kiosk controller what the Windows edition supports. Next moves through the steps,
 * checking the PIN on step 4 and calling FinishAsync on step 5, which builds a new settings
 * record, validates it, hands it to CompleteFirstSetupAsync and then configures start-at-logon.
 * One cancellation source is shared by every async call and is cancelled when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Signage.Core.Contracts;
using Signage.Player;
using Signage.Player.DeviceSetup;
using Signage.Windows.Kiosk;
using Signage.Windows.Interop;
using Signage.Windows.Views;

namespace Signage.Windows;

public partial class SetupWindow : Window
{
    /// <summary>
    /// Each keystroke in a folder box restarts the timer, so a link check runs only after typing
    /// has paused for this long rather than on every key.
    /// </summary>
    private static readonly TimeSpan ValidationDebounce = TimeSpan.FromMilliseconds(700);

    /// <summary>
    /// These indexes must match the order of the Steps array: StepPin is fifth (4), StepDedicated
    /// sixth (5), StepFinish seventh (6).
    /// </summary>
    private const int PinStepIndex = 4;
    private const int DedicatedStepIndex = 5;
    private const int FinishStepIndex = 6;

    private readonly AppServices _services;
    private readonly PlayerHost _host;
    private readonly WindowsKioskController _kiosk;
    /// <summary>
    /// Shared by the edition detection, folder checks, weather preview and final save; OnClosed
    /// cancels and disposes it, so work still running then ends in OperationCanceledException.
    /// </summary>
    private readonly CancellationTokenSource _cts = new CancellationTokenSource();
    private readonly DispatcherTimer _debounce = new DispatcherTimer { Interval = ValidationDebounce };
    /// <summary>
    /// Filled in OnLoaded in the same order as the MonitorBox items, so BuildSettings can map
    /// SelectedIndex straight to a monitor Id.
    /// </summary>
    private readonly List<MonitorPlacement> _monitors = new List<MonitorPlacement>();
    /// <summary>
    /// Starts as the settings passed in and is replaced by the saved record after a successful
    /// finish, so later fallbacks (duration, monitor, PIN) and the start-at-logon change check use
    /// the newest values.
    /// </summary>
    private PlayerSettings _settings;
    /// <summary>
    /// Current step index, kept within 0..6 by ShowStep.
    /// </summary>
    private int _step;

    public SetupWindow(AppServices services, PlayerHost host, WindowsKioskController kiosk, PlayerSettings current)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(kiosk);
        ArgumentNullException.ThrowIfNull(current);

        _services = services;
        _host = host;
        _kiosk = kiosk;
        _settings = current;
        InitializeComponent();
        WindowTheme.ApplyTitleBar(this, false);
        // Runs before the TextChanged handlers are attached, so filling the folder boxes from
        // settings does not start the debounce timer.
        LoadFromSettings();
        _debounce.Tick += OnDebounceElapsed;
        FolderOneBox.TextChanged += OnFolderTextChanged;
        FolderTwoBox.TextChanged += OnFolderTextChanged;
        Loaded += OnLoaded;
        ShowStep(0);
    }

    /// <summary>
    /// Builds a new array on each access; its order defines what each step index means.
    /// </summary>
    private StackPanel[] Steps => new StackPanel[] { StepWelcome, StepFolders, StepDisplay, StepWeather, StepPin, StepDedicated, StepFinish };

    private void LoadFromSettings()
    {
        // Only the first two saved links get a box, and BuildSettings writes FolderUrls from these
        // two boxes alone.
        FolderOneBox.Text = _settings.FolderUrls.Count > 0 ? _settings.FolderUrls[0] : string.Empty;
        FolderTwoBox.Text = _settings.FolderUrls.Count > 1 ? _settings.FolderUrls[1] : string.Empty;
        // The cast truncates, so a duration of 7.9 seconds shows as 7.
        DurationBox.Text = ((int)_settings.SlideDuration.TotalSeconds).ToString("0", CultureInfo.CurrentCulture);
        // Index 1 stands for Fill and any other value shows as index 0 (Fit); transition and unit
        // use the same two-way mapping, mirrored in BuildSettings.
        ScalingBox.SelectedIndex = _settings.Scaling == ImageScaling.Fill ? 1 : 0;
        TransitionBox.SelectedIndex = _settings.Transition == SlideTransition.Fade ? 1 : 0;
        WeatherEnabledBox.IsChecked = _settings.WeatherEnabled;
        ZipBox.Text = _settings.WeatherZip ?? string.Empty;
        UnitBox.SelectedIndex = _settings.WeatherUnit == Signage.Core.Models.TemperatureUnit.Celsius ? 1 : 0;
        StartAtLogonBox.IsChecked = _settings.StartAtLogon;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Clearing both lists first means a repeated Loaded event does not add duplicate monitors.
        _monitors.Clear();
        _monitors.AddRange(WindowsKioskController.ListMonitors());
        MonitorBox.Items.Clear();
        foreach (var monitor in _monitors)
        {
            MonitorBox.Items.Add(new ComboBoxItem { Content = monitor.DisplayName });
        }
        // Prefers the saved monitor by exact ordinal Id match, then the primary one; if neither is
        // found the index is -1, nothing is selected, and BuildSettings keeps the saved Id.
        var pick = _monitors.FindIndex(m => string.Equals(m.Id, _settings.SelectedMonitorId, StringComparison.Ordinal));
        MonitorBox.SelectedIndex = pick >= 0 ? pick : _monitors.FindIndex(m => m.IsPrimary);
        try
        {
            // Subscribed before InitializeAsync, so a mode change raised during initialisation
            // also turns on start-at-logon.
            DedicatedStep.ModeChanged += OnDedicatedModeChanged;
            // A failure in either awaited call falls to the catch below, which shows the guidance
            // for an edition with no kiosk support.
            await DedicatedStep.InitializeAsync(_services, _kiosk, _cts.Token).ConfigureAwait(true);
            var capabilities = await _kiosk.DetectCapabilitiesAsync(_cts.Token).ConfigureAwait(true);
            EditionText.Text = "Detected edition: " + capabilities.WindowsEditionName;
            KioskGuidanceText.Text = BuildKioskGuidance(
                capabilities.AssignedAccessEligible,
                capabilities.ShellLauncherEligible);
        }
        catch (Exception ex)
        {
            _services.Log.Write("setup", "edition detection failed: " + ex.Message);
            EditionText.Text = "Windows edition could not be read.";
            KioskGuidanceText.Text = BuildKioskGuidance(false, false);
        }
    }

    /// <summary>
    /// Any dedicated mode other than None turns start-at-logon on. Going back to None
    /// leaves the box as the user last set it.
    /// </summary>
    private void OnDedicatedModeChanged(object sender, DedicatedDeviceMode mode)
    {
        if (mode != DedicatedDeviceMode.None)
        {
            StartAtLogonBox.IsChecked = true;
        }
    }

    private static string BuildKioskGuidance(bool assignedAccess, bool shellLauncher)
    {
        // Shell Launcher is tested first, so an edition reporting both flags, or Shell Launcher
        // alone, gets this first text.
        if (shellLauncher)
        {
            return "This edition supports both Assigned Access and Shell Launcher. " +
                   "For a screen nobody uses for anything else, set up an account with automatic sign-in and point Assigned Access at Adaptive Solo. " +
                   "Neither option asks for a stored password here, and neither can hide Ctrl+Alt+Del, a Windows Update restart or a secure-desktop prompt.";
        }
        if (assignedAccess)
        {
            return "Windows Pro supports Assigned Access (single-app kiosk) but not Shell Launcher. " +
                   "For a dedicated screen, create a local standard account for the display, turn on automatic sign-in for it, then choose Adaptive Solo in Settings > Accounts > Other users > Set up a kiosk. " +
                   "No password is stored by this app, and kiosk mode cannot hide Ctrl+Alt+Del, a Windows Update restart or a secure-desktop prompt.";
        }
        return "This edition supports neither Assigned Access nor Shell Launcher, so the player runs as an ordinary full-screen app. " +
               "Start-at-logon plus automatic sign-in still gets a screen that comes back on its own after a reboot.";
    }

    private void ShowStep(int index)
    {
        var steps = Steps;
        // Clamping keeps the index in range: ShowStep(7) stays on 6 and ShowStep(-1) stays on 0.
        // In the title switch below, steps 0 to 3 use literals and any other index, including 6,
        // gets the finish text.
        _step = Math.Clamp(index, 0, steps.Length - 1);
        for (var i = 0; i < steps.Length; i++)
        {
            steps[i].Visibility = i == _step ? Visibility.Visible : Visibility.Collapsed;
        }

        (StepTitle.Text, StepCaption.Text) = _step switch
        {
            0 => ("Welcome", "What this player does and what the trial covers."),
            1 => ("Your folder", "Paste the link to the Google Drive or pCloud folder holding your images."),
            2 => ("Display", "Which screen, how long each image stays, and how it fits."),
            3 => ("Weather", "Optional five-day forecast slide from the National Weather Service."),
            PinStepIndex => ("Maintenance PIN", "Protects the settings behind Ctrl+Alt+S."),
            DedicatedStepIndex => ("Dedicated screen", "Start at sign-in, and how to lock this PC to the player."),
            _ => ("You're set", "Setup is saved and the screen is playing."),
        };
        // Back stays enabled only through the dedicated step (index 5, below FinishStepIndex).
        // Settings are saved there, so the finish step cannot go back and re-run setup over them.
        BackButton.IsEnabled = _step > 0 && _step < FinishStepIndex;
        // The label names what Next will do: on step 5 it saves, on step 6 it closes the window.
        NextButton.Content = _step == FinishStepIndex ? "Start playing" : (_step == DedicatedStepIndex ? "Finish" : "Next");
    }

    private void OnBack(object sender, RoutedEventArgs e)
    {
        ShowStep(_step - 1);
    }

    private async void OnNext(object sender, RoutedEventArgs e)
    {
        if (_step == FinishStepIndex)
        {
            // Settings were already saved on step 5; the true result goes to whoever opened the
            // window with ShowDialog.
            DialogResult = true;
            Close();
            return;
        }
        if (_step == DedicatedStepIndex)
        {
            // When FinishAsync returns false the wizard stays on step 5 with the error left in
            // FinishStatus.
            if (await FinishAsync().ConfigureAwait(true))
            {
                ShowStep(FinishStepIndex);
            }
            return;
        }
        // The PIN step is the only one that blocks Next; other values are checked once, by
        // Validate, inside FinishAsync.
        if (_step == PinStepIndex && !ValidatePin())
        {
            return;
        }
        ShowStep(_step + 1);
    }

    private bool ValidatePin()
    {
        var pin = PinBox.Password;
        // Two empty boxes are accepted; BuildSettings then keeps whatever PIN is already in
        // _settings.
        if (string.IsNullOrEmpty(pin) && string.IsNullOrEmpty(PinConfirmBox.Password))
        {
            PinStatus.Text = "No PIN set. Anyone at the screen will be able to open maintenance.";
            return true;
        }
        // Only '0' to '9' count and the length must be 4 to 8: "123" and "12a4" fail, "12345"
        // passes. An empty PIN with a filled confirm box also fails here.
        if (pin.Length < 4 || pin.Length > 8 || !pin.All(char.IsAsciiDigit))
        {
            PinStatus.Text = "The PIN must be four to eight digits.";
            return false;
        }
        if (!string.Equals(pin, PinConfirmBox.Password, StringComparison.Ordinal))
        {
            PinStatus.Text = "The two PINs do not match.";
            return false;
        }
        PinStatus.Text = "PIN set.";
        return true;
    }

    private async Task<bool> FinishAsync()
    {
        // Disabled while saving so a second click cannot start another FinishAsync; the finally
        // block re-enables it on every path.
        NextButton.IsEnabled = false;
        try
        {
            var settings = BuildSettings();
            // Validate's messages are joined with two spaces into one line; the
            // SettingsValidationException catch shows errors of the same kind that arrive as an
            // exception instead.
            var errors = settings.Validate();
            if (errors.Count > 0)
            {
                FinishStatus.Text = string.Join("  ", errors);
                return false;
            }
            // Compared with the old settings before _settings is replaced. Start-at-logon is
            // applied when it changed or whenever it is on, so an unchanged "off" is the only case
            // that skips the call.
            var startAtLogonChanged = settings.StartAtLogon != _settings.StartAtLogon;
            var trial = await _host.CompleteFirstSetupAsync(settings, _cts.Token).ConfigureAwait(true);
            // Replaced only after CompleteFirstSetupAsync returns. If ConfigureStartAtLogonAsync
            // then throws, _settings already holds the new record but the step does not advance.
            _settings = settings;
            if (startAtLogonChanged || settings.StartAtLogon)
            {
                await _kiosk.ConfigureStartAtLogonAsync(settings.StartAtLogon, _cts.Token).ConfigureAwait(true);
            }
            FinishStatus.Text = string.Empty;
            FillFinishStep(settings, trial);
            return true;
        }
        catch (SettingsValidationException ex)
        {
            FinishStatus.Text = string.Join("  ", ex.Errors);
            return false;
        }
        catch (Exception ex)
        {
            _services.Log.Write("setup", "finish failed: " + ex.Message);
            FinishStatus.Text = "Setup could not be saved. The details are in the player log.";
            return false;
        }
        finally
        {
            NextButton.IsEnabled = true;
        }
    }

    private void FillFinishStep(PlayerSettings settings, Signage.Core.Licensing.TrialStatus trial)
    {
        // The two texts differ only by the sentence about the missing folder link.
        FinishSummaryText.Text = settings.FolderUrls.Count > 0
            ? "Your settings are saved and the player is on screen now."
            : "Your settings are saved and the player is on screen now. No folder link was added, so the built-in scenery is what plays.";
        FinishContentText.Text = "The built-in scenery plays until your folder has pictures in it. " +
            "The player checks the folder about once a minute and switches to your pictures on its own, so there is nothing to press.";
        FinishMaintenanceText.Text = "Press Ctrl+Alt+S on this PC to open maintenance. " +
            "That is where you change the folder link, the seconds per image, the weather slide and the PIN. " +
            MaintenanceCopy.WhereToBuy("https://www.signage-vendor.example");
        // Hours are truncated, so 47.9 remaining hours shows as "47 hours remaining".
        FinishTrialText.Text = trial.IsLicensed
            ? "This player is activated. There is no trial clock running."
            : "Trial: " + ((int)trial.Remaining.TotalHours).ToString("0", CultureInfo.CurrentCulture) +
              " hours remaining. It runs on this PC alone and needs no internet connection.";
        FinishStartupText.Text = settings.StartAtLogon
            ? "Adaptive Solo will start again by itself the next time this user signs in."
            : "Start at sign-in is off, so you will need to open Adaptive Solo yourself after a reboot. You can turn it on later in maintenance.";
    }

    private PlayerSettings BuildSettings()
    {
        var urls = new List<string>();
        // Blank boxes are skipped, so a link only in the second box becomes FolderUrls[0] and
        // shows in the first box the next time settings are loaded.
        if (!string.IsNullOrWhiteSpace(FolderOneBox.Text))
        {
            urls.Add(FolderOneBox.Text.Trim());
        }
        if (!string.IsNullOrWhiteSpace(FolderTwoBox.Text))
        {
            urls.Add(FolderTwoBox.Text.Trim());
        }
        // Text that does not parse keeps the current duration (for example "abc" keeps 10 if 10
        // seconds was saved); range checks are left to Validate.
        var seconds = int.TryParse(DurationBox.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var parsed)
            ? parsed
            : (int)_settings.SlideDuration.TotalSeconds;
        // Index -1 (nothing selected) or an out-of-range index keeps the saved monitor Id.
        var monitor = MonitorBox.SelectedIndex >= 0 && MonitorBox.SelectedIndex < _monitors.Count
            ? _monitors[MonitorBox.SelectedIndex].Id
            : _settings.SelectedMonitorId;
        // An empty box keeps the stored PIN value; otherwise the typed PIN is hashed before it
        // goes into the record. The confirm box is not rechecked here, because reaching step 5
        // forward required ValidatePin on step 4.
        var pin = string.IsNullOrEmpty(PinBox.Password)
            ? _settings.Pin
            : MaintenanceAccess.HashPin(PinBox.Password);
        // The with-expression copies _settings and overrides only the listed properties, so any
        // other setting carries over unchanged.
        return _settings with
        {
            FolderUrls = urls,
            SlideDuration = TimeSpan.FromSeconds(seconds),
            Scaling = ScalingBox.SelectedIndex == 1 ? ImageScaling.Fill : ImageScaling.Fit,
            Transition = TransitionBox.SelectedIndex == 1 ? SlideTransition.Fade : SlideTransition.Cut,
            SelectedMonitorId = monitor,
            WeatherEnabled = WeatherEnabledBox.IsChecked == true,
            WeatherZip = string.IsNullOrWhiteSpace(ZipBox.Text) ? null : ZipBox.Text.Trim(),
            WeatherUnit = UnitBox.SelectedIndex == 1 ? Signage.Core.Models.TemperatureUnit.Celsius : Signage.Core.Models.TemperatureUnit.Fahrenheit,
            Pin = pin,
            StartAtLogon = StartAtLogonBox.IsChecked == true,
        };
    }

    private void OnFolderTextChanged(object sender, TextChangedEventArgs e)
    {
        // Stop then Start restarts the full interval, so continued typing keeps pushing the check
        // back.
        _debounce.Stop();
        _debounce.Start();
    }

    private async void OnDebounceElapsed(object sender, EventArgs e)
    {
        // Stopped so it fires once per pause instead of every interval; both boxes are then
        // checked one after the other, even if only one changed.
        _debounce.Stop();
        await ValidateFolderAsync(FolderOneBox.Text, FolderOneStatus).ConfigureAwait(true);
        await ValidateFolderAsync(FolderTwoBox.Text, FolderTwoStatus).ConfigureAwait(true);
    }

    private async void OnFolderOnePreview(object sender, RoutedEventArgs e)
    {
        // Stopping the timer keeps a pending tick from checking the same link a second time.
        _debounce.Stop();
        FolderOnePreviewButton.IsEnabled = false;
        try { await ValidateFolderAsync(FolderOneBox.Text, FolderOneStatus).ConfigureAwait(true); }
        finally { FolderOnePreviewButton.IsEnabled = true; }
    }

    private async void OnFolderTwoPreview(object sender, RoutedEventArgs e)
    {
        _debounce.Stop();
        FolderTwoPreviewButton.IsEnabled = false;
        try { await ValidateFolderAsync(FolderTwoBox.Text, FolderTwoStatus).ConfigureAwait(true); }
        finally { FolderTwoPreviewButton.IsEnabled = true; }
    }

    private async Task ValidateFolderAsync(string rawUrl, TextBlock status)
    {
        // A blank link clears the status without calling any provider.
        if (string.IsNullOrWhiteSpace(rawUrl))
        {
            status.Text = string.Empty;
            return;
        }
        status.Text = "Checking the link...";
        try
        {
            // Providers are tried in order and the first whose TryResolveFolderAsync returns a
            // reference decides the result; if none does, the link is reported as not recognised.
            foreach (var provider in _services.Providers)
            {
                var reference = await provider.TryResolveFolderAsync(rawUrl.Trim(), _cts.Token).ConfigureAwait(true);
                if (reference is null)
                {
                    continue;
                }
                var snapshot = await provider.ListChildrenAsync(reference, _cts.Token).ConfigureAwait(true);
                var providerName = CloudProviderDisplay.For(provider.Kind);
                if (!snapshot.IsComplete)
                {
                    // The composed sentence drops any specific cause, so record what the providers
                    // actually reported.
                    var detail = _services.CollectProviderFailureMessage();
                    _services.Log.Write("setup", $"folder check incomplete (sharing fix: {snapshot.RequiresSharingFix}): " +
                        (string.IsNullOrWhiteSpace(detail) ? "no provider detail" : detail));
                }
                // An incomplete snapshot is still shown, with the text ForSnapshot composes for
                // it.
                status.Text = FolderCheckStatusText.ForSnapshot(providerName, snapshot);
                return;
            }
            status.Text = "That link was not recognised as a Google Drive or pCloud folder.";
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes from the window closing, so the status is simply cleared.
            status.Text = string.Empty;
        }
        catch (Exception ex)
        {
            _services.Log.Write("setup", "folder check failed: " + ex.Message);
            status.Text = "The link could not be checked. The details are in the player log.";
        }
    }

    private async void OnWeatherPreview(object sender, RoutedEventArgs e)
    {
        var zip = ZipBox.Text?.Trim();
        // The card is hidden first so an old forecast never stays visible next to a new error.
        WeatherPreviewCard.Visibility = Visibility.Collapsed;
        WeatherPreviewButton.IsEnabled = false;
        try
        {
            if (!PlayerSettings.IsUsZip(zip))
            {
                WeatherStatus.Text = "Enter a five-digit US ZIP code.";
                return;
            }
            // Locations is checked before Weather, so a valid ZIP can still report the place it
            // found when no weather source exists.
            if (_services.Locations is null)
            {
                WeatherStatus.Text = "The ZIP dataset is not installed, so weather is unavailable on this build.";
                return;
            }
            WeatherStatus.Text = "Looking up the forecast...";
            // The null-forgiving operator relies on IsUsZip having accepted the value above.
            var location = await _services.Locations.ResolveAsync(zip!, _cts.Token).ConfigureAwait(true);
            if (location is null)
            {
                WeatherStatus.Text = "That ZIP code was not found.";
                return;
            }
            if (_services.Weather is null)
            {
                WeatherStatus.Text = location.DisplayName + " found, but no weather source is configured.";
                return;
            }
            // The unit is read from the combo box at preview time, not from the saved settings.
            var unit = UnitBox.SelectedIndex == 1 ? Signage.Core.Models.TemperatureUnit.Celsius : Signage.Core.Models.TemperatureUnit.Fahrenheit;
            var snapshot = await _services.Weather.GetForecastAsync(location, unit, _cts.Token).ConfigureAwait(true);
            if (snapshot is null)
            {
                WeatherStatus.Text = location.DisplayName + " found, but the forecast could not be fetched right now.";
                WeatherPreviewCard.Visibility = Visibility.Collapsed;
                return;
            }
            WeatherStatus.Text = location.DisplayName + ": " + snapshot.Days.Count + " day(s) of forecast.";
            WeatherPreviewMeta.Text = WeatherSlideView.BuildMeta(snapshot);
            WeatherPreviewSlide.Update(snapshot);
            WeatherPreviewCard.Visibility = Visibility.Visible;
        }
        catch (OperationCanceledException)
        {
            WeatherStatus.Text = string.Empty;
        }
        catch (Exception ex)
        {
            _services.Log.Write("setup", "weather preview failed: " + ex.Message);
            WeatherStatus.Text = "The forecast could not be fetched. The details are in the player log.";
        }
        finally
        {
            WeatherPreviewButton.IsEnabled = true;
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // The timer is stopped and unhooked before the token source is disposed, so no later tick
        // can start a check that reads the disposed source's Token.
        _debounce.Stop();
        _debounce.Tick -= OnDebounceElapsed;
        _cts.Cancel();
        _cts.Dispose();
        base.OnClosed(e);
    }
}
