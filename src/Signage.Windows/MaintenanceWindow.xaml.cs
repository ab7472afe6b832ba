/*
 * Shows a PIN-gated maintenance window for the player. On load it either unlocks at once (no PIN
 * set) or waits for the PIN; a successful unlock reveals the main panel, fills the monitor list
 * and settings form from the host's current settings, and shows license, sync and weather status.
 * The handlers then save settings back through the host, run a sync, preview weather, build
 * activation or renewal requests, export diagnostics, clear the cache or exit the player. Every
 * async call shares one cancellation token that is cancelled when the window closes, and the
 * monitor list is kept index-aligned with the monitor combo box.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Signage.Player;
using Signage.Windows.Identity;
using Signage.Windows.Interop;
using Signage.Windows.Kiosk;

namespace Signage.Windows;

/// <summary>
/// The PIN-protected maintenance window. A lock screen covers the main panel until the PIN
/// has been entered.
/// </summary>
public partial class MaintenanceWindow : Window
{
    /// <summary>
    /// Address put into activation and renewal requests and repeated in the renewal status message.
    /// </summary>
    private const string SupportEmail = "support@signage-player.example";

    private readonly AppServices _services;
    private readonly PlayerHost _host;
    private readonly WindowsKioskController _kiosk;
    /// <summary>
    /// One token for all of this window's async work; OnClosed cancels and disposes it, so pending
    /// calls stop once the window goes away.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Filled in UnlockAsync in the same order as MonitorBox items, so a combo box index is also an
    /// index into this list.
    /// </summary>
    private readonly List<MonitorPlacement> _monitors = new();

    public MaintenanceWindow(AppServices services, PlayerHost host, WindowsKioskController kiosk)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(kiosk);
        _services = services;
        _host = host;
        _kiosk = kiosk;
        // Must run before any named control is touched below, because it creates them from the
        // XAML.
        InitializeComponent();

        WindowTheme.ApplyTitleBar(this, compactHeader: false);

        CopyActivationButton.Content = "Copy activation request";
        EmailActivationButton.Content = "Open email draft";

        CopyRenewalButton.Content = "Copy renewal request";
        BuyPageButton.Content = "Open buy page";

        // The PIN check waits for Loaded so the lock screen is already visible while it runs.
        Loaded += OnLoaded;
    }

    /// <summary>
    /// async void event handler: every failure must be caught here, so the whole body sits in one
    /// try block that logs and shows a message.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!await _services.Maintenance.IsPinSetAsync(_cts.Token).ConfigureAwait(true))
            {
                // The lock screen only makes sense once a PIN exists.
                await UnlockAsync().ConfigureAwait(true);
                return;
            }

            // A lockout only changes the text; the PIN box stays usable and VerifyAsync decides
            // whether an attempt is accepted.
            var lockout = await _services.Maintenance.GetLockoutAsync(_cts.Token).ConfigureAwait(true);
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

    /// <summary>
    /// Enter goes through the same OnUnlock path as the button, including its disabled-button
    /// guard.
    /// </summary>
    private void OnPinKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            OnUnlock(sender, new RoutedEventArgs());
        }
    }

    private async void OnUnlock(object sender, RoutedEventArgs e)
    {
        // The button stays disabled while a verification is pending, so a second click or Enter
        // cannot submit the same PIN twice. The finally block turns it back on even when
        // verification throws.
        if (!UnlockButton.IsEnabled)
        {
            return;
        }

        UnlockButton.IsEnabled = false;
        try
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread, which is required
            // because the code after it sets control properties; the same holds for every await in
            // this window.
            var result = await _services.Maintenance.VerifyAsync(PinBox.Password, _cts.Token).ConfigureAwait(true);
            if (result.Success)
            {
                await UnlockAsync().ConfigureAwait(true);
                return;
            }

            // The wait is truncated to whole seconds, e.g. a RetryAfter of 90.7 seconds shows as
            // 90.
            LockStatus.Text = result.LockedOut
                ? $"Locked out. Try again in {(int)result.RetryAfter.TotalSeconds} seconds."
                : $"Incorrect PIN. {result.AttemptsRemaining} attempt(s) left before a lockout.";
            // The box is cleared after every failed attempt so the next try starts empty.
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

    /// <summary>
    /// Reached either from OnLoaded when no PIN exists or from OnUnlock after a correct PIN.
    /// </summary>
    private async System.Threading.Tasks.Task UnlockAsync()
    {
        LockPanel.Visibility = Visibility.Collapsed;
        MainPanel.Visibility = Visibility.Visible;

        // The unlocked panel is resizable and sized to the work area.
        ResizeMode = ResizeMode.CanResize;
        SizeToWorkArea();

        _monitors.Clear();
        // The monitor list is re-read on each unlock so newly connected displays appear.
        _monitors.AddRange(WindowsKioskController.ListMonitors());
        MonitorBox.Items.Clear();
        foreach (var monitor in _monitors)
        {
            MonitorBox.Items.Add(new ComboBoxItem { Content = monitor.DisplayName });
        }

        var settings = _host.Settings;
        // Only the first two folder URLs are shown, and OnSaveSettings writes back just these two
        // boxes.
        FolderOneBox.Text = settings.FolderUrls.Count > 0 ? settings.FolderUrls[0] : string.Empty;
        FolderTwoBox.Text = settings.FolderUrls.Count > 1 ? settings.FolderUrls[1] : string.Empty;
        DurationBox.Text = ((int)settings.SlideDuration.TotalSeconds).ToString("0", CultureInfo.CurrentCulture);
        // Index 1 means Fill and any other setting shows as index 0; OnSaveSettings uses the same
        // mapping in reverse.
        ScalingBox.SelectedIndex = settings.Scaling == ImageScaling.Fill ? 1 : 0;
        WeatherEnabledBox.IsChecked = settings.WeatherEnabled;
        ZipBox.Text = settings.WeatherZip ?? string.Empty;

        // FindIndex returns -1 when no monitor matches the stored id, and then the primary is
        // chosen; if no monitor is primary either, the combo box is left with no selection (-1).
        var selectedIndex = _monitors.FindIndex(m => string.Equals(m.Id, settings.SelectedMonitorId, StringComparison.Ordinal));
        MonitorBox.SelectedIndex = selectedIndex >= 0
            ? selectedIndex
            : _monitors.FindIndex(m => m.IsPrimary);

        await RefreshStatusAsync().ConfigureAwait(true);
    }

    private void SizeToWorkArea()
    {
        var wa = SystemParameters.WorkArea;
        // Capped at 980 by 1240 and at 90% of the work area; e.g. a 1920 by 1040 work area gives
        // 980 by 936, placed at left 470 and top 52 to center it.
        Width = Math.Min(980, wa.Width * 0.9);
        Height = Math.Min(1240, wa.Height * 0.9);
        Left = wa.Left + ((wa.Width - Width) / 2);
        Top = wa.Top + ((wa.Height - Height) / 2);
    }

    /// <summary>
    /// Failures are only logged here, so a failed refresh leaves the previous status texts in
    /// place.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshStatusAsync()
    {
        try
        {
            var state = await _host.BuildStateAsync(_cts.Token).ConfigureAwait(true);
            // Whole hours come from TotalHours and the rest from Minutes, e.g. 26 hours 5 minutes
            // left shows as "26 h 5 m".
            LicenseText.Text = state.IsLicensed
                ? "Licensed: perpetual, this device."
                : state.TrialExpired
                    ? "Trial expired. Activation required."
                    : $"Trial: {(int)state.TrialRemaining.TotalHours} h {state.TrialRemaining.Minutes} m remaining.";

            // The date is formatted from its UTC value with the invariant culture, so the month
            // name does not follow the PC's language.
            UpdatesText.Text = state.UpdatesUntilUtc is { } updatesUntil
                ? "Updates through " + updatesUntil.UtcDateTime.ToString("d MMMM yyyy", CultureInfo.InvariantCulture)
                : string.Empty;

            MaintenanceStatusText.Text = MaintenanceCopy.StatusLine(
                state.MaintenanceOrUnlicensed,
                _host.Settings.MaintenanceBuyUrlOrDefault);

            // Sync can be absent and LastResult can be null before a first run; both cases show
            // the not-yet-completed text.
            var sync = _host.Sync?.LastResult;
            SyncText.Text = sync is null
                ? "Sync has not completed a run yet."
                : $"Last sync {sync.Outcome} at {sync.StartedUtc.ToLocalTime():g} - added {sync.ItemsAdded}, replaced {sync.ItemsReplaced}, removed {sync.ItemsRemoved}." +
                  (string.IsNullOrWhiteSpace(_host.Sync?.LastFailureMessage) ? string.Empty : " " + _host.Sync.LastFailureMessage);

            // Three wording cases when weather is on: no data yet, stale data (the slide is
            // hidden), or current data.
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

    private async void OnSyncNow(object sender, RoutedEventArgs e)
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
            // A null result is reported as a run that was already in progress rather than as a
            // failure; the status panel is refreshed either way.
            SettingsStatus.Text = result is null
                ? "A sync was already in progress."
                : $"Sync finished: {result.Outcome}.";
            await RefreshStatusAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _services.Log.Write("maintenance", "manual sync failed: " + ex.Message);
            SettingsStatus.Text = "The sync failed. The details are in the player log.";
        }
    }

    private async void OnSaveSettings(object sender, RoutedEventArgs e)
    {
        try
        {
            // Blank boxes are skipped, so saving with both empty stores an empty folder list.
            var folders = new List<string>();
            if (!string.IsNullOrWhiteSpace(FolderOneBox.Text))
            {
                folders.Add(FolderOneBox.Text.Trim());
            }

            if (!string.IsNullOrWhiteSpace(FolderTwoBox.Text))
            {
                folders.Add(FolderTwoBox.Text.Trim());
            }

            // Text that does not parse keeps the current duration, e.g. "abc" leaves a 10-second
            // duration at 10.
            var seconds = int.TryParse(DurationBox.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var parsed)
                ? parsed
                : (int)_host.Settings.SlideDuration.TotalSeconds;

            // Uses the selected monitor only when the index is inside the list; otherwise the
            // previously stored id is kept.
            var monitorId = MonitorBox.SelectedIndex is >= 0 and var index && index < _monitors.Count
                ? _monitors[index].Id
                : _host.Settings.SelectedMonitorId;

            // The record copy carries over every setting not listed here unchanged.
            var updated = _host.Settings with
            {
                FolderUrls = folders,
                SlideDuration = TimeSpan.FromSeconds(seconds),
                Scaling = ScalingBox.SelectedIndex == 1 ? ImageScaling.Fill : ImageScaling.Fit,
                SelectedMonitorId = monitorId,
                WeatherEnabled = WeatherEnabledBox.IsChecked == true,
                WeatherZip = string.IsNullOrWhiteSpace(ZipBox.Text) ? null : ZipBox.Text.Trim(),
            };

            // If this throws, the kiosk preference below is not changed, so it only follows
            // settings that were actually stored.
            await _host.CompleteFirstSetupAsync(updated, _cts.Token).ConfigureAwait(true);

            // Hand the chosen monitor to the kiosk controller.
            _kiosk.PreferredMonitorId = updated.SelectedMonitorId;

            SettingsStatus.Text = "Saved.";
            await RefreshStatusAsync().ConfigureAwait(true);
        }
        catch (SettingsValidationException ex)
        {
            // Validation errors are joined with two spaces into the single status line.
            SettingsStatus.Text = string.Join("  ", ex.Errors);
        }
        catch (Exception ex)
        {
            _services.Log.Write("maintenance", "save failed: " + ex.Message);
            SettingsStatus.Text = "The settings could not be saved. The details are in the player log.";
        }
    }

    private async void OnWeatherPreview(object sender, RoutedEventArgs e)
    {
        var zip = ZipBox.Text?.Trim();
        // The same ZIP prompt is also shown when no location service is available.
        if (!PlayerSettings.IsUsZip(zip) || _services.Locations is null)
        {
            SettingsStatus.Text = "Enter a five-digit US ZIP code.";
            return;
        }

        try
        {
            // The ZIP passed IsUsZip above, which is why it is taken as non-null here.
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

            // Uses the unit from the saved settings, not anything entered in the form.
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
    private async System.Threading.Tasks.Task<ActivationRequestDraft?> BuildActivationDraftAsync(bool renewal = false)
    {
        // An existing enrollment is reused; only when none exists is the device enrolled here.
        var device = await _services.Identity.GetEnrollmentAsync(_cts.Token).ConfigureAwait(true)
                     ?? await _services.Identity.EnrollAsync(_cts.Token).ConfigureAwait(true);

        // This check runs after enrollment; on a null return the reason is already in
        // ActivationStatus and callers just stop.
        if (_services.Identity is not CngDeviceIdentity cng)
        {
            ActivationStatus.Text = "This build has no device key provider that can sign an activation request.";
            return null;
        }

        var publicKey = await cng.GetPublicKeyBase64UrlAsync(_cts.Token).ConfigureAwait(true);

        // With no stored license record the trial token id passed on is null.
        var trialRecord = await _services.LicenseStore.GetAsync(_cts.Token).ConfigureAwait(true);
        var requestCode = await ActivationRequestText
            .BuildRequestCodeAsync(
                _services.Identity,
                publicKey,
                device,
                trialRecord?.State.TrialTokenId,
                _cts.Token)
            .ConfigureAwait(true);

        // Both forms get the same request code, purchase email, order id and support address, with
        // empty text standing in for null box contents.
        return renewal
            ? ActivationRequestText.CreateRenewal(
                requestCode,
                PurchaseEmailBox.Text ?? string.Empty,
                OrderIdBox.Text ?? string.Empty,
                SupportEmail)
            : ActivationRequestText.Create(
                requestCode,
                PurchaseEmailBox.Text ?? string.Empty,
                OrderIdBox.Text ?? string.Empty,
                SupportEmail);
    }

    private async void OnCopyRenewal(object sender, RoutedEventArgs e)
    {
        try
        {
            // The draft is built as a renewal, and only its request code goes to the clipboard;
            // the subject is shown for the user to type.
            var draft = await BuildActivationDraftAsync(renewal: true).ConfigureAwait(true);
            if (draft is null)
            {
                return;
            }

            Clipboard.SetText(draft.RequestCode);
            MaintenanceStatus.Text = $"Renewal request copied to the clipboard. Email it to {SupportEmail} with the subject {draft.Subject}.";
        }
        catch (Exception ex)
        {
            _services.Log.Write("maintenance", "renewal request failed: " + ex.Message);
            MaintenanceStatus.Text = "The renewal request could not be built. The details are in the player log.";
        }
    }

    private void OnOpenBuyPage(object sender, RoutedEventArgs e)
    {
        var url = _host.Settings.MaintenanceBuyUrlOrDefault;
        try
        {
            // UseShellExecute lets the shell open the URL with the default browser; the returned
            // process, if any, is disposed at once because nothing waits on it.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
            MaintenanceStatus.Text = "The buy page was opened in your browser.";
        }
        catch (Exception ex)
        {
            _services.Log.Write("maintenance", "buy page failed: " + ex.Message);
            // The failure text shows the address through DisplayUrl so the user can type it in by
            // hand.
            MaintenanceStatus.Text = "No browser could be opened. Go to " + MaintenanceCopy.DisplayUrl(url) + " instead.";
        }
    }

    private async void OnCopyActivation(object sender, RoutedEventArgs e)
    {
        try
        {
            var draft = await BuildActivationDraftAsync().ConfigureAwait(true);
            if (draft is null)
            {
                return;
            }

            Clipboard.SetText(draft.RequestCode);
            ActivationStatus.Text = "Activation request copied to the clipboard.";
        }
        catch (Exception ex)
        {
            _services.Log.Write("maintenance", "activation copy failed: " + ex.Message);
            ActivationStatus.Text = "The activation request could not be built. The details are in the player log.";
        }
    }

    private async void OnEmailActivation(object sender, RoutedEventArgs e)
    {
        try
        {
            var draft = await BuildActivationDraftAsync().ConfigureAwait(true);
            if (draft is null)
            {
                return;
            }

            // The mailto URI is handed to the shell, which opens the default mail app with the
            // draft filled in.
            Process.Start(new ProcessStartInfo(draft.MailtoUri) { UseShellExecute = true })?.Dispose();
            ActivationStatus.Text = "An email draft was opened in your mail app.";
        }
        catch (Exception ex)
        {
            _services.Log.Write("maintenance", "activation email failed: " + ex.Message);
            ActivationStatus.Text = "No mail app could be opened. Use the copy button instead.";
        }
    }

    private async void OnExportDiagnostics(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new SaveFileDialog
            {
                FileName = "valdetra-diagnostics.txt",
                Filter = "Text file|*.txt",
                AddExtension = true,
            };
            // ShowDialog returns false or null on cancel, and then nothing is built or written.
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            // Diagnostics are built only after a file name is chosen.
            var text = await _host.BuildDiagnosticsAsync(_cts.Token).ConfigureAwait(true);
            await File.WriteAllTextAsync(dialog.FileName, text, _cts.Token).ConfigureAwait(true);
            SupportStatus.Text = "Diagnostics saved. URLs, the ZIP code and the PIN are redacted.";
        }
        catch (Exception ex)
        {
            _services.Log.Write("maintenance", "diagnostics export failed: " + ex.Message);
            SupportStatus.Text = "The diagnostics could not be saved. The details are in the player log.";
        }
    }

    /// <summary>
    /// Removes copied files from this player's cache. Files that are in use stay until the
    /// next restart.
    /// </summary>
    private void OnClearCache(object sender, RoutedEventArgs e)
    {
        // Anything other than Yes, including closing the box, leaves the cache untouched.
        var confirm = MessageBox.Show(
            this,
            "Delete every cached image on this PC? The player re-downloads them from your folder on the next sync, and the screen shows the placeholder until it finishes.",
            "Clear cached content",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            var result = CacheMaintenance.ClearCachedContent(_services.Paths, _host.Settings);
            // Files in use are counted separately and only mentioned when there is at least one.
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

    /// <summary>
    /// Exits the player from maintenance: suppress the kiosk relaunch, leave fullscreen, close
    /// the window, then the application.
    /// </summary>
    private async void OnExitPlayer(object sender, RoutedEventArgs e)
    {
        try
        {
            // Suppress the relaunch before leaving fullscreen.
            if (Application.Current is App app)
            {
                // The flag lives on App; if the current application is of another type nothing is
                // suppressed.
                app.SuppressRelaunch = true;
            }

            // Fullscreen is left before the window closes and the application shuts down.
            await _kiosk.ExitFullScreenAsync(_cts.Token).ConfigureAwait(true);

            // Closing runs OnClosed, which cancels the shared token before Shutdown.
            Close();
            Application.Current?.Shutdown();
        }
        catch (Exception ex)
        {
            _services.Log.Write("maintenance", "exit failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Resume and Cancel both just close the window; OnClosed then cancels any work still pending.
    /// </summary>
    private void OnResume(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Cancel comes first so awaits still running see cancellation, then the source is
        // disposed.
        _cts.Cancel();
        _cts.Dispose();
        base.OnClosed(e);
    }
}
