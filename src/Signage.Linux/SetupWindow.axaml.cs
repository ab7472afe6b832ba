using System.Globalization;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Signage.Core.Licensing;
using Signage.Core.Models;
using Signage.Linux.Kiosk;
using Signage.Linux.Views;
using Signage.Player;
using Signage.Player.DeviceSetup;

namespace Signage.Linux;

/// <summary>
/// The first-run setup wizard: folder links, display, weather, maintenance PIN and dedicated
/// screen, then the saved summary. <see cref="SetupFinished"/> reports once whether setup
/// completed (true) or the window was closed before that (false).
/// </summary>
public partial class SetupWindow : Window
{
    private static readonly TimeSpan ValidationDebounce = TimeSpan.FromMilliseconds(700);

    private const int PinStepIndex = 4;
    private const int DedicatedStepIndex = 5;
    private const int FinishStepIndex = 6;

    private readonly AppServices _services;
    private readonly PlayerHost _host;
    private readonly LinuxKioskController _kiosk;
    private readonly CancellationTokenSource _cts = new();
    private readonly DispatcherTimer _debounce = new() { Interval = ValidationDebounce };
    private readonly List<string> _monitorIds = new();
    private PlayerSettings _settings;
    private int _step;
    private bool _finished;

    /// <summary>Avalonia XAML tooling only. The application must use the services constructor.</summary>
    public SetupWindow()
    {
        throw new InvalidOperationException(
            "SetupWindow() is for Avalonia's XAML tooling only; use the (AppServices, PlayerHost, LinuxKioskController, PlayerSettings) constructor.");
    }

    /// <summary>
    /// Builds the wizard over the player services, opened with <paramref name="current"/>.
    /// </summary>
    public SetupWindow(AppServices services, PlayerHost host, LinuxKioskController kiosk, PlayerSettings current)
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
        LoadFromSettings();
        _debounce.Tick += OnDebounceElapsed;
        FolderOneBox.TextChanged += OnFolderTextChanged;
        FolderTwoBox.TextChanged += OnFolderTextChanged;
        Loaded += OnLoaded;
        ShowStep(0);
    }

    /// <summary>
    /// Raised once: true after "Start playing" on the last step, false when the window closes any
    /// other way.
    /// </summary>
    public event EventHandler<bool>? SetupFinished;

    /// <summary>
    /// The order of this array defines the step indices, so it must match PinStepIndex,
    /// DedicatedStepIndex, FinishStepIndex and the title switch in ShowStep.
    /// </summary>
    private StackPanel[] Steps => [StepWelcome, StepFolders, StepDisplay, StepWeather, StepPin, StepDedicated, StepFinish];

    private void LoadFromSettings()
    {
        FolderOneBox.Text = _settings.FolderUrls.Count > 0 ? _settings.FolderUrls[0] : string.Empty;
        FolderTwoBox.Text = _settings.FolderUrls.Count > 1 ? _settings.FolderUrls[1] : string.Empty;
        DurationBox.Text = ((int)_settings.SlideDuration.TotalSeconds).ToString("0", CultureInfo.CurrentCulture);
        ScalingBox.SelectedIndex = _settings.Scaling == ImageScaling.Fill ? 1 : 0;
        TransitionBox.SelectedIndex = _settings.Transition == SlideTransition.Fade ? 1 : 0;
        WeatherEnabledBox.IsChecked = _settings.WeatherEnabled;
        ZipBox.Text = _settings.WeatherZip ?? string.Empty;
        UnitBox.SelectedIndex = _settings.WeatherUnit == TemperatureUnit.Celsius ? 1 : 0;
        StartAtLogonBox.IsChecked = _settings.StartAtLogon;
    }

    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // A screen's display name is its id. If no screen matches the stored id, the primary
        // screen is picked, and with no primary either, nothing is selected.
        _monitorIds.Clear();
        MonitorBox.Items.Clear();
        var pick = -1;
        foreach (var screen in Screens?.All ?? [])
        {
            var id = screen.DisplayName ?? $"Screen {_monitorIds.Count + 1}";
            if (string.Equals(id, _settings.SelectedMonitorId, StringComparison.Ordinal) || (pick < 0 && screen.IsPrimary))
            {
                pick = _monitorIds.Count;
            }
            _monitorIds.Add(id);
            MonitorBox.Items.Add(new ComboBoxItem { Content = $"{id} ({screen.Bounds.Width} x {screen.Bounds.Height})" });
        }
        MonitorBox.SelectedIndex = pick;
        try
        {
            // Subscribed before InitializeAsync so a mode set during initialisation also reaches
            // OnDedicatedModeChanged.
            DedicatedStep.ModeChanged += OnDedicatedModeChanged;
            await DedicatedStep.InitializeAsync(_services, _kiosk, _cts.Token).ConfigureAwait(true);
            var capabilities = await _kiosk.DetectCapabilitiesAsync(_cts.Token).ConfigureAwait(true);
            EditionText.Text = "Detected edition: " + capabilities.WindowsEditionName;
        }
        catch (Exception ex)
        {
            _services.Log.Write("setup", "edition detection failed: " + ex.Message);
            EditionText.Text = "The edition could not be read.";
        }
    }

    /// <summary>
    /// Any dedicated mode other than None turns start-at-logon on. Going back to None leaves the
    /// box as the user last set it.
    /// </summary>
    private void OnDedicatedModeChanged(object? sender, DedicatedDeviceMode mode)
    {
        if (mode != DedicatedDeviceMode.None)
        {
            StartAtLogonBox.IsChecked = true;
        }
    }

    private void ShowStep(int index)
    {
        var steps = Steps;
        // Clamping keeps Back from step 0 and Next past the last step within the Steps array.
        _step = Math.Clamp(index, 0, steps.Length - 1);
        for (var i = 0; i < steps.Length; i++)
        {
            steps[i].IsVisible = i == _step;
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
        // Back stays enabled only through the dedicated step. Settings are saved there, so the
        // finish step cannot go back and re-run setup over them.
        BackButton.IsEnabled = _step > 0 && _step < FinishStepIndex;
        NextButton.Content = _step == FinishStepIndex ? "Start playing" : (_step == DedicatedStepIndex ? "Finish" : "Next");
    }

    private void OnBack(object? sender, RoutedEventArgs e) => ShowStep(_step - 1);

    private async void OnNext(object? sender, RoutedEventArgs e)
    {
        // The finish step only reports and closes. All saving has already happened in FinishAsync.
        if (_step == FinishStepIndex)
        {
            Report(true);
            Close();
            return;
        }
        if (_step == DedicatedStepIndex)
        {
            if (await FinishAsync().ConfigureAwait(true))
            {
                ShowStep(FinishStepIndex);
            }
            return;
        }
        if (_step == PinStepIndex && !ValidatePin())
        {
            return;
        }
        ShowStep(_step + 1);
    }

    /// <summary>
    /// Reports the outcome once; OnClosed calls it again with false, which the guard turns into a
    /// no-op after a completed setup.
    /// </summary>
    private void Report(bool completed)
    {
        if (_finished) return;
        _finished = true;
        SetupFinished?.Invoke(this, completed);
    }

    private bool ValidatePin()
    {
        var pin = PinBox.Text ?? string.Empty;
        var confirm = PinConfirmBox.Text ?? string.Empty;
        // Both boxes must be empty to skip the PIN. A filled confirm box with an empty PIN falls
        // through to the length check and is rejected.
        if (pin.Length == 0 && confirm.Length == 0)
        {
            PinStatus.Text = "No PIN set. Anyone at the screen will be able to open maintenance.";
            return true;
        }
        // The PIN must be 4 to 8 ASCII digits only. char.IsAsciiDigit excludes other Unicode
        // digits such as Arabic-Indic numerals.
        if (pin.Length < 4 || pin.Length > 8 || !pin.All(char.IsAsciiDigit))
        {
            PinStatus.Text = "The PIN must be four to eight digits.";
            return false;
        }
        if (!string.Equals(pin, confirm, StringComparison.Ordinal))
        {
            PinStatus.Text = "The two PINs do not match.";
            return false;
        }
        PinStatus.Text = "PIN set.";
        return true;
    }

    private async Task<bool> FinishAsync()
    {
        // Disabled while saving so a second press cannot start another CompleteFirstSetupAsync.
        // The finally block re-enables it on every path.
        NextButton.IsEnabled = false;
        try
        {
            var settings = BuildSettings();
            var errors = settings.Validate();
            if (errors.Count > 0)
            {
                FinishStatus.Text = string.Join("  ", errors);
                return false;
            }
            // Measured against the settings the wizard opened with, before _settings is replaced.
            var startAtLogonChanged = settings.StartAtLogon != _settings.StartAtLogon;
            // Settings are saved before start-at-logon is configured. If that configuration
            // throws, the settings stay saved and the wizard reports failure.
            var trial = await _host.CompleteFirstSetupAsync(settings, _cts.Token).ConfigureAwait(true);
            _settings = settings;
            // An enabled start-at-logon is re-applied even when it did not change. Turning it off
            // is only applied when it was on before.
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

    private void FillFinishStep(PlayerSettings settings, TrialStatus trial)
    {
        FinishSummaryText.Text = settings.FolderUrls.Count > 0
            ? "Your settings are saved and the player is on screen now."
            : "Your settings are saved and the player is on screen now. No folder link was added, so the built-in scenery is what plays.";
        FinishContentText.Text = "The built-in scenery plays until your folder has pictures in it. " +
            "The player checks the folder about once a minute and switches to your pictures on its own, so there is nothing to press.";
        FinishMaintenanceText.Text = "Press Ctrl+Alt+S on this PC to open maintenance. " +
            "That is where you change the folder link, the seconds per image, the weather slide and the PIN. " +
            MaintenanceCopy.WhereToBuy(settings.MaintenanceBuyUrlOrDefault);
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
        if (!string.IsNullOrWhiteSpace(FolderOneBox.Text))
        {
            urls.Add(FolderOneBox.Text.Trim());
        }
        if (!string.IsNullOrWhiteSpace(FolderTwoBox.Text))
        {
            urls.Add(FolderTwoBox.Text.Trim());
        }
        // Unparseable text falls back to the previous duration. A parsed zero or negative number
        // passes through here and is left to settings.Validate() to reject.
        var seconds = int.TryParse(DurationBox.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var parsed)
            ? parsed
            : (int)_settings.SlideDuration.TotalSeconds;
        // SelectedIndex is -1 when no screen matched the stored id and none is primary; the
        // stored id is kept then.
        var monitor = MonitorBox.SelectedIndex >= 0 && MonitorBox.SelectedIndex < _monitorIds.Count
            ? _monitorIds[MonitorBox.SelectedIndex]
            : _settings.SelectedMonitorId;
        // An empty PIN box keeps the stored PIN rather than clearing it, so skipping the PIN step
        // never removes an existing PIN.
        var pin = string.IsNullOrEmpty(PinBox.Text)
            ? _settings.Pin
            : MaintenanceAccess.HashPin(PinBox.Text);
        return _settings with
        {
            FolderUrls = urls,
            SlideDuration = TimeSpan.FromSeconds(seconds),
            Scaling = ScalingBox.SelectedIndex == 1 ? ImageScaling.Fill : ImageScaling.Fit,
            Transition = TransitionBox.SelectedIndex == 1 ? SlideTransition.Fade : SlideTransition.Cut,
            SelectedMonitorId = monitor,
            WeatherEnabled = WeatherEnabledBox.IsChecked == true,
            WeatherZip = string.IsNullOrWhiteSpace(ZipBox.Text) ? null : ZipBox.Text.Trim(),
            WeatherUnit = UnitBox.SelectedIndex == 1 ? TemperatureUnit.Celsius : TemperatureUnit.Fahrenheit,
            Pin = pin,
            StartAtLogon = StartAtLogonBox.IsChecked == true,
        };
    }

    /// <summary>
    /// Every keystroke restarts the timer. Validation runs once typing has paused for
    /// ValidationDebounce (700 ms).
    /// </summary>
    private void OnFolderTextChanged(object? sender, TextChangedEventArgs e)
    {
        _debounce.Stop();
        _debounce.Start();
    }

    private async void OnDebounceElapsed(object? sender, EventArgs e)
    {
        // Stopped first so the tick fires once per pause rather than repeating while the checks
        // await. Both folders are rechecked, one after the other, whichever box changed.
        _debounce.Stop();
        await ValidateFolderAsync(FolderOneBox.Text, FolderOneStatus).ConfigureAwait(true);
        await ValidateFolderAsync(FolderTwoBox.Text, FolderTwoStatus).ConfigureAwait(true);
    }

    private void OnFolderOnePreview(object? sender, RoutedEventArgs e) => CheckFolder(FolderOnePreviewButton, FolderOneBox, FolderOneStatus);

    private void OnFolderTwoPreview(object? sender, RoutedEventArgs e) => CheckFolder(FolderTwoPreviewButton, FolderTwoBox, FolderTwoStatus);

    private async void CheckFolder(Button button, TextBox box, TextBlock status)
    {
        // Stopping the pending debounce avoids a second, overlapping check of the same link.
        _debounce.Stop();
        button.IsEnabled = false;
        try { await ValidateFolderAsync(box.Text, status).ConfigureAwait(true); }
        finally { button.IsEnabled = true; }
    }

    private async Task ValidateFolderAsync(string? rawUrl, TextBlock status)
    {
        if (string.IsNullOrWhiteSpace(rawUrl))
        {
            status.Text = string.Empty;
            return;
        }
        status.Text = "Checking the link...";
        try
        {
            // The first provider that resolves the link owns it; later providers are not tried.
            foreach (var provider in _services.Providers)
            {
                var reference = await provider.TryResolveFolderAsync(rawUrl.Trim(), _cts.Token).ConfigureAwait(true);
                if (reference is null)
                {
                    continue;
                }
                var snapshot = await provider.ListChildrenAsync(reference, _cts.Token).ConfigureAwait(true);
                if (!snapshot.IsComplete)
                {
                    // The composed sentence drops any specific cause, so record what the providers
                    // actually reported.
                    var detail = _services.CollectProviderFailureMessage();
                    _services.Log.Write("setup", $"folder check incomplete (sharing fix: {snapshot.RequiresSharingFix}): " +
                        (string.IsNullOrWhiteSpace(detail) ? "no provider detail" : detail));
                }
                status.Text = FolderCheckStatusText.ForSnapshot(CloudProviderDisplay.For(provider.Kind), snapshot);
                return;
            }
            status.Text = "That link was not recognised as a Google Drive or pCloud folder.";
        }
        catch (OperationCanceledException)
        {
            status.Text = string.Empty;
        }
        catch (Exception ex)
        {
            _services.Log.Write("setup", "folder check failed: " + ex.Message);
            status.Text = "The link could not be checked. The details are in the player log.";
        }
    }

    private async void OnWeatherPreview(object? sender, RoutedEventArgs e)
    {
        var zip = ZipBox.Text?.Trim();
        WeatherPreviewCard.IsVisible = false;
        WeatherPreviewButton.IsEnabled = false;
        try
        {
            if (!PlayerSettings.IsUsZip(zip))
            {
                WeatherStatus.Text = "Enter a five-digit US ZIP code.";
                return;
            }
            // Locations and Weather are optional services. A null one disables the preview with a
            // message rather than throwing.
            if (_services.Locations is null)
            {
                WeatherStatus.Text = "The ZIP dataset is not installed, so weather is unavailable on this build.";
                return;
            }
            WeatherStatus.Text = "Looking up the forecast...";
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
            var unit = UnitBox.SelectedIndex == 1 ? TemperatureUnit.Celsius : TemperatureUnit.Fahrenheit;
            var snapshot = await _services.Weather.GetForecastAsync(location, unit, _cts.Token).ConfigureAwait(true);
            if (snapshot is null)
            {
                WeatherStatus.Text = location.DisplayName + " found, but the forecast could not be fetched right now.";
                return;
            }
            WeatherStatus.Text = location.DisplayName + ": " + snapshot.Days.Count + " day(s) of forecast.";
            WeatherPreviewMeta.Text = WeatherSlideView.BuildMeta(snapshot);
            WeatherPreviewSlide.Update(snapshot);
            WeatherPreviewCard.IsVisible = true;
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

    /// <summary>
    /// The timer is stopped and unhooked so no tick fires validation after close, and any
    /// in-flight folder, weather or setup call is cancelled. A close before "Start playing"
    /// reports false.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _debounce.Stop();
        _debounce.Tick -= OnDebounceElapsed;
        _cts.Cancel();
        _cts.Dispose();
        base.OnClosed(e);
        Report(false);
    }
}
