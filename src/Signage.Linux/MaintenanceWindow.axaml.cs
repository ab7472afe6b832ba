using System.Diagnostics;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Signage.Core.Identity;
using Signage.Linux.Kiosk;
using Signage.Player;

namespace Signage.Linux;

/// <summary>
/// The PIN-protected maintenance window. A lock screen covers the main panel until the PIN
/// has been entered.
/// </summary>
public partial class MaintenanceWindow : Window
{
    private const string SupportEmail = "support@signage-player.example";

    private readonly AppServices _services;
    private readonly PlayerHost _host;
    private readonly LinuxKioskController _kiosk;
    private readonly CancellationTokenSource _cts = new();

    // The screens listed in MonitorBox, in the same order: (id, is primary).
    private readonly List<(string Id, bool IsPrimary)> _monitors = new();

    /// <summary>Avalonia XAML tooling only. The application must use the services constructor.</summary>
    public MaintenanceWindow()
    {
        throw new InvalidOperationException(
            "MaintenanceWindow() is for Avalonia's XAML tooling only; use the (AppServices, PlayerHost, LinuxKioskController) constructor.");
    }

    /// <summary>Builds the window over the running player's services, host and kiosk controller.</summary>
    public MaintenanceWindow(AppServices services, PlayerHost host, LinuxKioskController kiosk)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(kiosk);
        _services = services;
        _host = host;
        _kiosk = kiosk;
        InitializeComponent();

        CopyActivationButton.Content = "Copy activation request";
        EmailActivationButton.Content = "Open email draft";

        CopyRenewalButton.Content = "Copy renewal request";
        BuyPageButton.Content = "Open buy page";

        Loaded += OnLoaded;
    }

    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        try
        {
            // With no PIN set, the window unlocks straight away and never shows the lock screen.
            if (!await _services.Maintenance.IsPinSetAsync(_cts.Token).ConfigureAwait(true))
            {
                await UnlockAsync().ConfigureAwait(true);
                return;
            }

            var lockout = await _services.Maintenance.GetLockoutAsync(_cts.Token).ConfigureAwait(true);
            // A lockout only changes the message here. The PIN box still takes focus, so the next
            // attempt is refused by VerifyAsync, not by this window.
            if (lockout.LockedUntilUtc is not null)
            {
                LockStatus.Text = "Too many attempts. Try again later.";
            }

            PinBox.Focus();
        }
        catch (Exception ex)
        {
            _services.Log.Write("maintenance", "open failed: " + ex.Message);
            LockStatus.Text = "Maintenance could not be opened. The details are in the player log.";
        }
    }

    private void OnPinKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter is routed into the same handler as the Unlock button, so a keyboard submit
            // gets the same disable/re-enable guard and the same lockout messages.
            e.Handled = true;
            OnUnlock(sender, new RoutedEventArgs());
        }
    }

    private async void OnUnlock(object? sender, RoutedEventArgs e)
    {
        // The button stays disabled while a verification is pending, so a second click or Enter
        // cannot submit the same PIN twice.
        if (!UnlockButton.IsEnabled)
        {
            return;
        }

        UnlockButton.IsEnabled = false;
        try
        {
            var result = await _services.Maintenance.VerifyAsync(PinBox.Text ?? string.Empty, _cts.Token).ConfigureAwait(true);
            if (result.Success)
            {
                await UnlockAsync().ConfigureAwait(true);
                return;
            }

            // A failed check either reports the lockout with its remaining seconds or counts down
            // the attempts left. The PIN box is cleared in both cases.
            LockStatus.Text = result.LockedOut
                ? $"Locked out. Try again in {(int)result.RetryAfter.TotalSeconds} seconds."
                : $"Incorrect PIN. {result.AttemptsRemaining} attempt(s) left before a lockout.";
            PinBox.Clear();
        }
        catch (Exception ex)
        {
            _services.Log.Write("maintenance", "unlock failed: " + ex.Message);
            LockStatus.Text = "The PIN could not be checked. The details are in the player log.";
        }
        finally
        {
            UnlockButton.IsEnabled = true;
        }
    }

    private async Task UnlockAsync()
    {
        // The lock panel and the main panel share one grid cell; hiding one and showing the other
        // swaps them in place.
        LockPanel.IsVisible = false;
        MainPanel.IsVisible = true;

        // The unlocked panel is resizable and sized to the work area.
        CanResize = true;
        SizeToWorkArea();

        // _monitors and MonitorBox keep the same order, because the saved choice is read back by
        // index.
        _monitors.Clear();
        MonitorBox.Items.Clear();
        var screens = Screens.All;
        for (var i = 0; i < screens.Count; i++)
        {
            var id = string.IsNullOrWhiteSpace(screens[i].DisplayName) ? $"Screen {i + 1}" : screens[i].DisplayName!;
            _monitors.Add((id, screens[i].IsPrimary));
            MonitorBox.Items.Add(new ComboBoxItem { Content = id });
        }

        var settings = _host.Settings;
        // Only the first two folder URLs have boxes. Saving rebuilds FolderUrls from these boxes
        // alone, so any further entries are dropped.
        FolderOneBox.Text = settings.FolderUrls.Count > 0 ? settings.FolderUrls[0] : string.Empty;
        FolderTwoBox.Text = settings.FolderUrls.Count > 1 ? settings.FolderUrls[1] : string.Empty;
        // The duration is shown as whole seconds, so 7.9 s shows as 7 and is saved as 7.
        DurationBox.Text = ((int)settings.SlideDuration.TotalSeconds).ToString("0", CultureInfo.CurrentCulture);
        ScalingBox.SelectedIndex = settings.Scaling == ImageScaling.Fill ? 1 : 0;
        WeatherEnabledBox.IsChecked = settings.WeatherEnabled;
        ZipBox.Text = settings.WeatherZip ?? string.Empty;

        // The saved screen is chosen when it is still connected, else the primary; with neither
        // the index is -1 and nothing is selected.
        var selectedIndex = _monitors.FindIndex(m => string.Equals(m.Id, settings.SelectedMonitorId, StringComparison.Ordinal));
        MonitorBox.SelectedIndex = selectedIndex >= 0 ? selectedIndex : _monitors.FindIndex(m => m.IsPrimary);

        await RefreshStatusAsync().ConfigureAwait(true);
    }

    private void SizeToWorkArea()
    {
        if ((Screens.ScreenFromWindow(this) ?? Screens.Primary) is not { } screen)
        {
            return;
        }

        // Each side is 90% of the work area, capped at 980 × 1240, and the window is centred.
        var wa = screen.WorkingArea;
        var scale = screen.Scaling;
        SizeToContent = SizeToContent.Manual;
        Width = Math.Min(980, wa.Width / scale * 0.9);
        Height = Math.Min(1240, wa.Height / scale * 0.9);
        Position = new PixelPoint(
            wa.X + (int)((wa.Width - (Width * scale)) / 2),
            wa.Y + (int)((wa.Height - (Height * scale)) / 2));
    }

    private async Task RefreshStatusAsync()
    {
        try
        {
            var state = await _host.BuildStateAsync(_cts.Token).ConfigureAwait(true);
            LicenseText.Text = state.IsLicensed
                ? "Licensed: perpetual, this device."
                : state.TrialExpired
                    ? "Trial expired. Activation required."
                    : $"Trial: {(int)state.TrialRemaining.TotalHours} h {state.TrialRemaining.Minutes} m remaining.";

            UpdatesText.Text = state.UpdatesUntilUtc is { } updatesUntil
                ? "Updates through " + updatesUntil.UtcDateTime.ToString("d MMMM yyyy", CultureInfo.InvariantCulture)
                : string.Empty;

            MaintenanceStatusText.Text = MaintenanceCopy.StatusLine(
                state.MaintenanceOrUnlicensed,
                _host.Settings.MaintenanceBuyUrlOrDefault);

            var sync = _host.Sync?.LastResult;
            SyncText.Text = sync is null
                ? "Sync has not completed a run yet."
                : $"Last sync {sync.Outcome} at {sync.StartedUtc.ToLocalTime():g} - added {sync.ItemsAdded}, replaced {sync.ItemsReplaced}, removed {sync.ItemsRemoved}." +
                  (string.IsNullOrWhiteSpace(_host.Sync?.LastFailureMessage) ? string.Empty : " " + _host.Sync.LastFailureMessage);

            WeatherText.Text = state.WeatherEnabled
                ? "Weather: " + (_host.WeatherLocationName ?? "location not resolved") +
                  (state.WeatherState.HasData
                      ? state.WeatherState.IsStale ? " (stale, slide hidden)" : " (current)"
                      : " (no data yet)")
                : "Weather slide is off.";
        }
        catch (Exception ex)
        {
            _services.Log.Write("maintenance", "status refresh failed: " + ex.Message);
        }
    }

    private async void OnSyncNow(object? sender, RoutedEventArgs e)
    {
        var sync = _host.Sync;
        if (sync is null)
        {
            SettingsStatus.Text = "Sync is not running.";
            return;
        }

        SettingsStatus.Text = "Syncing...";
        try
        {
            var result = await sync.RunOnceNowAsync(_cts.Token).ConfigureAwait(true);
            // A null result means no run happened (no folder configured, or its configuration
            // failed); the scheduler's failure message says why.
            SettingsStatus.Text = result is null
                ? sync.LastFailureMessage ?? "A sync was already in progress."
                : $"Sync finished: {result.Outcome}.";
            await RefreshStatusAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _services.Log.Write("maintenance", "manual sync failed: " + ex.Message);
            SettingsStatus.Text = "The sync failed. The details are in the player log.";
        }
    }

    private async void OnSaveSettings(object? sender, RoutedEventArgs e)
    {
        try
        {
            var folders = new List<string>();
            if (!string.IsNullOrWhiteSpace(FolderOneBox.Text))
            {
                folders.Add(FolderOneBox.Text.Trim());
            }

            if (!string.IsNullOrWhiteSpace(FolderTwoBox.Text))
            {
                folders.Add(FolderTwoBox.Text.Trim());
            }

            // Text that does not parse keeps the current duration. A parsed out-of-range value is
            // passed on, and the check on it is left to the settings validation.
            var seconds = int.TryParse(DurationBox.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var parsed)
                ? parsed
                : (int)_host.Settings.SlideDuration.TotalSeconds;

            // An index that is out of range or -1 keeps the stored screen id.
            var monitorId = MonitorBox.SelectedIndex is >= 0 and var index && index < _monitors.Count
                ? _monitors[index].Id
                : _host.Settings.SelectedMonitorId;

            // The record copy keeps every setting this window does not edit.
            var updated = _host.Settings with
            {
                FolderUrls = folders,
                SlideDuration = TimeSpan.FromSeconds(seconds),
                Scaling = ScalingBox.SelectedIndex == 1 ? ImageScaling.Fill : ImageScaling.Fit,
                SelectedMonitorId = monitorId,
                WeatherEnabled = WeatherEnabledBox.IsChecked == true,
                WeatherZip = string.IsNullOrWhiteSpace(ZipBox.Text) ? null : ZipBox.Text.Trim(),
            };

            // The host reloads its Settings after the save, so the player window reads the new
            // values when this dialog closes.
            await _host.CompleteFirstSetupAsync(updated, _cts.Token).ConfigureAwait(true);

            SettingsStatus.Text = "Saved.";
            await RefreshStatusAsync().ConfigureAwait(true);
        }
        catch (SettingsValidationException ex)
        {
            // Validation errors are shown to the user, not logged.
            SettingsStatus.Text = string.Join("  ", ex.Errors);
        }
        catch (Exception ex)
        {
            _services.Log.Write("maintenance", "save failed: " + ex.Message);
            SettingsStatus.Text = "The settings could not be saved. The details are in the player log.";
        }
    }

    private async void OnWeatherPreview(object? sender, RoutedEventArgs e)
    {
        var zip = ZipBox.Text?.Trim();
        // The ZIP format and the location service are both checked before any network call.
        if (!PlayerSettings.IsUsZip(zip) || _services.Locations is null)
        {
            SettingsStatus.Text = "Enter a five-digit US ZIP code.";
            return;
        }

        try
        {
            var location = await _services.Locations.ResolveAsync(zip!, _cts.Token).ConfigureAwait(true);
            if (location is null)
            {
                SettingsStatus.Text = "That ZIP code was not found.";
                return;
            }

            if (_services.Weather is null)
            {
                SettingsStatus.Text = location.DisplayName + " found, but no weather source is configured.";
                return;
            }

            var forecast = await _services.Weather.GetForecastAsync(location, _host.Settings.WeatherUnit, _cts.Token)
                .ConfigureAwait(true);
            SettingsStatus.Text = forecast is null
                ? location.DisplayName + " found, but the forecast could not be fetched right now."
                : $"{location.DisplayName}: {forecast.Days.Count} day(s) of forecast.";
        }
        catch (Exception ex)
        {
            _services.Log.Write("maintenance", "weather preview failed: " + ex.Message);
            SettingsStatus.Text = "The forecast could not be fetched. The details are in the player log.";
        }
    }

    /// <summary>
    /// Builds the activation request from the live device identity and the stored trial token.
    /// </summary>
    private async Task<ActivationRequestDraft?> BuildActivationDraftAsync(bool renewal = false)
    {
        // The stored enrollment is reused; only a device with none is enrolled here.
        var device = await _services.Identity.GetEnrollmentAsync(_cts.Token).ConfigureAwait(true)
                     ?? await _services.Identity.EnrollAsync(_cts.Token).ConfigureAwait(true);

        // Only the software device identity can supply the public key on Linux.
        if (_services.Identity is not SoftwareDeviceIdentity software)
        {
            ActivationStatus.Text = "This build has no device key provider that can sign an activation request.";
            return null;
        }

        var publicKey = await software.GetPublicKeyBase64UrlAsync(_cts.Token).ConfigureAwait(true);

        // A missing trial record passes a null token id and does not stop the request.
        var trialRecord = await _services.LicenseStore.GetAsync(_cts.Token).ConfigureAwait(true);
        var requestCode = await ActivationRequestText
            .BuildRequestCodeAsync(_services.Identity, publicKey, device, trialRecord?.State.TrialTokenId, _cts.Token)
            .ConfigureAwait(true);

        return renewal
            ? ActivationRequestText.CreateRenewal(requestCode, PurchaseEmailBox.Text ?? string.Empty, OrderIdBox.Text ?? string.Empty, SupportEmail)
            : ActivationRequestText.Create(requestCode, PurchaseEmailBox.Text ?? string.Empty, OrderIdBox.Text ?? string.Empty, SupportEmail);
    }

    /// <summary>Puts text on the clipboard of this window's top level.</summary>
    private async Task CopyToClipboardAsync(string text)
    {
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard
            ?? throw new InvalidOperationException("no clipboard is available on this display");
        await clipboard.SetTextAsync(text).ConfigureAwait(true);
    }

    /// <summary>
    /// Opens a web or mailto address with xdg-open, run directly with the address as a separate
    /// argument so no shell parses it. Throws when xdg-open cannot be started.
    /// </summary>
    private static void OpenExternal(string address)
    {
        var info = new ProcessStartInfo("xdg-open") { UseShellExecute = false };
        info.ArgumentList.Add(address);
        Process.Start(info)?.Dispose();
    }

    private async void OnCopyRenewal(object? sender, RoutedEventArgs e)
    {
        try
        {
            var draft = await BuildActivationDraftAsync(renewal: true).ConfigureAwait(true);
            if (draft is null)
            {
                return;
            }

            // Only the request code goes to the clipboard. The subject is shown in the status text
            // so the user can copy it by hand.
            await CopyToClipboardAsync(draft.RequestCode).ConfigureAwait(true);
            MaintenanceStatus.Text = $"Renewal request copied to the clipboard. Email it to {SupportEmail} with the subject {draft.Subject}.";
        }
        catch (Exception ex)
        {
            _services.Log.Write("maintenance", "renewal request failed: " + ex.Message);
            MaintenanceStatus.Text = "The renewal request could not be built. The details are in the player log.";
        }
    }

    private void OnOpenBuyPage(object? sender, RoutedEventArgs e)
    {
        var url = _host.Settings.MaintenanceBuyUrlOrDefault;
        try
        {
            OpenExternal(url);
            MaintenanceStatus.Text = "The buy page was opened in your browser.";
        }
        catch (Exception ex)
        {
            _services.Log.Write("maintenance", "buy page failed: " + ex.Message);
            MaintenanceStatus.Text = "No browser could be opened. Go to " + MaintenanceCopy.DisplayUrl(url) + " instead.";
        }
    }

    private async void OnCopyActivation(object? sender, RoutedEventArgs e)
    {
        try
        {
            var draft = await BuildActivationDraftAsync().ConfigureAwait(true);
            if (draft is null)
            {
                return;
            }

            await CopyToClipboardAsync(draft.RequestCode).ConfigureAwait(true);
            ActivationStatus.Text = "Activation request copied to the clipboard.";
        }
        catch (Exception ex)
        {
            _services.Log.Write("maintenance", "activation copy failed: " + ex.Message);
            ActivationStatus.Text = "The activation request could not be built. The details are in the player log.";
        }
    }

    private async void OnEmailActivation(object? sender, RoutedEventArgs e)
    {
        try
        {
            var draft = await BuildActivationDraftAsync().ConfigureAwait(true);
            if (draft is null)
            {
                return;
            }

            OpenExternal(draft.MailtoUri);
            ActivationStatus.Text = "An email draft was opened in your mail app.";
        }
        catch (Exception ex)
        {
            _services.Log.Write("maintenance", "activation email failed: " + ex.Message);
            ActivationStatus.Text = "No mail app could be opened. Use the copy button instead.";
        }
    }

    private async void OnExportDiagnostics(object? sender, RoutedEventArgs e)
    {
        try
        {
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                SuggestedFileName = "valdetra-diagnostics.txt",
                DefaultExtension = "txt",
                FileTypeChoices = [new FilePickerFileType("Text file") { Patterns = ["*.txt"] }],
            }).ConfigureAwait(true);
            // A cancelled save dialog returns before the diagnostics are built.
            if (file is null)
            {
                return;
            }

            var text = await _host.BuildDiagnosticsAsync(_cts.Token).ConfigureAwait(true);
            await using (var stream = await file.OpenWriteAsync().ConfigureAwait(true))
            await using (var writer = new StreamWriter(stream))
            {
                await writer.WriteAsync(text.AsMemory(), _cts.Token).ConfigureAwait(true);
            }

            SupportStatus.Text = "Diagnostics saved. URLs, the ZIP code and the PIN are redacted.";
        }
        catch (Exception ex)
        {
            _services.Log.Write("maintenance", "diagnostics export failed: " + ex.Message);
            SupportStatus.Text = "The diagnostics could not be saved. The details are in the player log.";
        }
    }

    /// <summary>
    /// Removes copied files from this player's cache after a confirmation. Files that are in
    /// use stay until the next restart.
    /// </summary>
    private async void OnClearCache(object? sender, RoutedEventArgs e)
    {
        var confirmed = await ConfirmAsync(
            "Clear cached content",
            "Delete every cached image on this PC? The player re-downloads them from your folder on the next sync, and the screen shows the placeholder until it finishes.")
            .ConfigureAwait(true);
        if (!confirmed)
        {
            return;
        }

        try
        {
            var result = CacheMaintenance.ClearCachedContent(_services.Paths, _host.Settings);
            SupportStatus.Text = result.FilesInUse > 0
                ? $"Cleared {result.FilesDeleted} cached file(s); {result.FilesInUse} are in use and stay until the next restart."
                : $"Cleared {result.FilesDeleted} cached file(s).";
        }
        catch (Exception ex)
        {
            _services.Log.Write("maintenance", "cache clear failed: " + ex.Message);
            SupportStatus.Text = "Some cached files are in use and were not deleted.";
        }
    }

    /// <summary>A Yes/No question in a small modal window above this one; true for Yes.</summary>
    private Task<bool> ConfirmAsync(string title, string question)
    {
        var yes = new Button { Classes = { "PrimaryButton" }, Content = "Yes", MinWidth = 88 };
        var no = new Button { Classes = { "SoloButton" }, Content = "No", MinWidth = 88, IsCancel = true, Margin = new Thickness(0, 0, 8, 0) };
        var dialog = new Window
        {
            Title = title,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            Topmost = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(24),
                Children =
                {
                    new TextBlock { Classes = { "BodyText" }, Text = question, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) },
                    new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { no, yes } },
                },
            },
        };
        yes.Click += (_, _) => dialog.Close(true);
        no.Click += (_, _) => dialog.Close(false);
        return dialog.ShowDialog<bool>(this);
    }

    /// <summary>
    /// Exits the player from maintenance: leave full screen, close the window, then shut the
    /// application down (it runs with OnExplicitShutdown).
    /// </summary>
    private async void OnExitPlayer(object? sender, RoutedEventArgs e)
    {
        try
        {
            await _kiosk.ExitFullScreenAsync(_cts.Token).ConfigureAwait(true);

            // The window closes first, so OnClosed cancels this window's token before shutdown.
            Close();
            (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
        }
        catch (Exception ex)
        {
            _services.Log.Write("maintenance", "exit failed: " + ex.Message);
        }
    }

    private void OnResume(object? sender, RoutedEventArgs e) => Close();

    private void OnCancel(object? sender, RoutedEventArgs e) => Close();

    /// <inheritdoc />
    protected override void OnClosed(EventArgs e)
    {
        // Closing cancels every operation started from this window.
        _cts.Cancel();
        _cts.Dispose();
        base.OnClosed(e);
    }
}
