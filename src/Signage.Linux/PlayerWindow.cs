// ===========================================================================
// PlayerWindow — the window that owns playback. A full-screen window with two
// stacked "layers"; a timer drives the slide boundary, the host supplies the
// slide to show, and the window fades the incoming layer in over the outgoing one.
//
// The point of the two layers: the next slide is painted on the back layer
// before it is shown, and on the boundary the incoming layer fades in over the
// outgoing one. The next picture is decoded in the background ahead of time.
// The maintenance gesture (CTRL+ALT+S) is handled on the window and consumed.
//
// While the MaintenanceWindow is open, a second request is ignored; settings are
// picked up again when it closes. Playback stop stops the boundary timer and the
// operation token first, then stops the host.
//
// The XAML lives in PlayerWindow.axaml; this code-behind finds the named controls
// in it with FindControl.
// ===========================================================================

using System.Diagnostics;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Signage.Linux.Kiosk;
using Signage.Linux.Media;
using Signage.Linux.Views;
using Signage.Player;

namespace Signage.Linux;

/// <summary>The full-screen playback window.</summary>
public partial class PlayerWindow : Window
{
    private readonly PlayerHost _host;
    private readonly LinuxKioskController _kiosk;
    private readonly AppServices _services;

    // The slide boundary timer and the token for the engine's operations.
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly CancellationTokenSource _cts = new();

    // The gesture that opens the maintenance window.
    private readonly KeyGesture _maintenanceGesture = KeyGesture.Parse(MaintenanceAccess.HotkeyGesture);

    // The two layers the window fades between, found in the .axaml
    // (FindControl in the constructor).
    private readonly Grid _layerA, _layerB;
    private readonly Image _imageA, _imageB;
    private readonly ContentControl _contentA, _contentB;
    private readonly Border _licenseBadge;

    // Which layer is currently on top (the other is the back/preload layer).
    private bool _layerBIsFront;

    // The path of the bitmap decoded ahead of time for the next slide.
    private string? _preloadedPath;
    private Bitmap? _preloaded;

    // Set while the maintenance window is open.
    private bool _maintenanceOpen;

    /// <summary>Avalonia XAML tooling only. The application must use the services constructor.</summary>
    public PlayerWindow()
    {
        // Throws so that a window built without host, kiosk and services can never start playback.
        throw new InvalidOperationException(
            "PlayerWindow() is for Avalonia's XAML tooling only; the app must use the (PlayerHost, LinuxKioskController, AppServices) constructor.");
    }

    /// <summary>
    /// Standard Avalonia window construction. <paramref name="services"/> is retained
    /// because the CTRL+ALT+S maintenance window needs engine-owned state and updater actions.
    /// </summary>
    public PlayerWindow(PlayerHost host, LinuxKioskController kiosk, AppServices services)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(kiosk);
        ArgumentNullException.ThrowIfNull(services);
        _host = host;
        _kiosk = kiosk;
        _services = services;
        // Must run before FindControl, which only finds controls once the XAML is loaded.
        InitializeComponent();

        // The names must match the x:Name values in PlayerWindow.axaml; a mismatch gives null here
        // despite the "!".
        _layerA = this.FindControl<Grid>("LayerA")!;
        _layerB = this.FindControl<Grid>("LayerB")!;
        _imageA = this.FindControl<Image>("ImageA")!;
        _imageB = this.FindControl<Image>("ImageB")!;
        _contentA = this.FindControl<ContentControl>("ContentA")!;
        _contentB = this.FindControl<ContentControl>("ContentB")!;
        _licenseBadge = this.FindControl<Border>("LicenseBadge")!;

        _timer.Tick += OnSlideBoundary;
    }

    /// <summary>
    /// Starts the engine, paints the first slide, starts the boundary timer and then
    /// enters full screen through the kiosk controller.
    /// </summary>
    public async Task StartPlaybackAsync()
    {
        // ConfigureAwait(true) keeps the continuations on the UI thread, because controls are
        // touched afterwards.
        PlayerStartResult start = await _host.StartAsync(_cts.Token).ConfigureAwait(true);
        _kiosk.Target = this;

        ApplyScaling(start.Settings.Scaling);
        // The first slide goes into the front layer, which starts at Opacity 1 in the XAML, so it
        // appears without a fade.
        RenderInto(_layerBIsFront, start.InitialSlide);
        UpdateLicenseBadge(_host.Scheduler.AdoptedState);
        BeginPreload();

        // The first full slide duration starts only after the first slide has been painted.
        _timer.Interval = start.Settings.SlideDuration;
        _timer.Start();

        // Fullscreen + pointer hide must not delay showing the first slide (a failed
        // window manager round trip would otherwise black-screen the boot slide).
        await _kiosk.EnterFullScreenAsync(_cts.Token).ConfigureAwait(true);
    }

    /// <summary>
    /// Ordered shutdown: stop the boundary timer, cancel the engine's operation token,
    /// then stop the host. A failed stop is logged.
    /// </summary>
    public async Task StopPlaybackAsync()
    {
        // The timer goes first so no new boundary starts while the token is being cancelled.
        _timer.Stop();
        // Any boundary still awaiting AdvanceAsync sees this cancellation and returns without
        // restarting the timer.
        await _cts.CancelAsync().ConfigureAwait(true);

        try
        {
            // The operation token is already cancelled at this point, so the host gets an
            // uncancelled token and its stop isn't cut short.
            await _host.StopAsync(CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _services.Log.Write("player", $"stop failed: {ex.Message}");
        }
    }

    // --- keyboard -------------------------------------------------------------

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Modifiers must match exactly, so Ctrl+Alt+Shift+S does not open the window.
        if (e.Key == _maintenanceGesture.Key && e.KeyModifiers == _maintenanceGesture.KeyModifiers)
        {
            OnMaintenanceRequested();
            // Marked handled so the gesture doesn't travel further.
            e.Handled = true;
        }
    }

    /// <summary>Unhooks the boundary timer and disposes the CTS when the window closes.</summary>
    protected override void OnClosed(EventArgs e)
    {
        // Unhooked so a tick queued after close doesn't touch disposed state.
        _timer.Tick -= OnSlideBoundary;
        _cts.Dispose();
        base.OnClosed(e);
    }

    // --- slide boundary -------------------------------------------------------

    /// <summary>
    /// The boundary tick: advances the host to the next slide, shows it, updates the
    /// license badge, starts the next preload and sets the wait until the next boundary.
    /// </summary>
    private async void OnSlideBoundary(object? sender, EventArgs e)
    {
        // Stopped first so a slow advance or fade can't let a second tick run this handler again
        // before the first one finishes.
        _timer.Stop();
        var boundary = Stopwatch.StartNew();
        try
        {
            SlideDescriptor slide = await _host.AdvanceAsync(_cts.Token).ConfigureAwait(true);
            // Re-applied on each boundary so a changed scaling setting takes effect on the next
            // slide.
            ApplyScaling(_host.Settings.Scaling);
            await ShowAsync(slide).ConfigureAwait(true);
            UpdateLicenseBadge(_host.Scheduler.AdoptedState);
            BeginPreload();

            // Worked example: with a 10 s slide duration and a boundary that took 1.5 s, the next
            // tick is 8.5 s away; a boundary that took 9.6 s still waits the 1 s floor.
            TimeSpan remaining = _host.Settings.SlideDuration - boundary.Elapsed;
            // The remaining wait never goes below one second, so a slow boundary
            // can't put two ticks close together.
            _timer.Interval = remaining > TimeSpan.FromSeconds(1) ? remaining : TimeSpan.FromSeconds(1);
        }
        catch (OperationCanceledException)
        {
            // A cancelled advance means playback is stopping, so the timer is deliberately left
            // stopped.
            return;
        }
        catch (Exception error)
        {
            _services.Log.Write("player", $"slide advance failed: {error.Message}");
        }

        // Restart the timer only when playback wasn't stopped mid-tick.
        if (!_cts.IsCancellationRequested)
            _timer.Start();
    }

    // --- maintenance pause ----------------------------------------------------

    /// <summary>
    /// Opens the maintenance window as a dialog (once at a time). When it closes, the
    /// scaling and slide duration are picked up again from the settings.
    /// </summary>
    private async void OnMaintenanceRequested()
    {
        // Repeated gestures while the dialog is open are dropped, so only one maintenance window
        // exists at a time.
        if (_maintenanceOpen) return;
        _maintenanceOpen = true;
        try
        {
            var window = new MaintenanceWindow(_services, _host, _kiosk);
            await window.ShowDialog(this).ConfigureAwait(true);

            // Settings may have changed while the window was open.
            ApplyScaling(_host.Settings.Scaling);
            // A new slide duration set in the dialog applies from here, not only after the next
            // boundary.
            _timer.Interval = _host.Settings.SlideDuration;
        }
        catch (Exception error)
        {
            _services.Log.Write("maintenance", $"window failed: {error.Message}");
        }
        finally
        {
            _maintenanceOpen = false;
        }
    }

    // --- rendering ------------------------------------------------------------

    /// <summary>
    /// Shows <paramref name="slide"/> on the back layer and fades it in. Afterwards the
    /// outgoing layer is hidden and cleared, so the layers alternate roles.
    /// </summary>
    private async Task ShowAsync(SlideDescriptor slide)
    {
        // The incoming slide always goes to the layer that isn't in front.
        bool incomingIsB = !_layerBIsFront;
        RenderInto(incomingIsB, slide);

        Grid incoming = incomingIsB ? _layerB : _layerA;
        Grid outgoing = incomingIsB ? _layerA : _layerB;

        // Incoming on top while it fades in, outgoing underneath holding.
        incoming.ZIndex = 1;
        outgoing.ZIndex = 0;

        TimeSpan fade = _host.Settings.Transition == SlideTransition.Cut
            ? TimeSpan.Zero
            : _host.Settings.TransitionDuration;

        await FadeInAsync(incoming, fade).ConfigureAwait(true);

        // Snap the outgoing layer off (hence fade-in-only): otherwise the outgoing
        // view would still draw under the incoming one.
        outgoing.Opacity = 0;
        ClearLayer(useLayerB: !incomingIsB);

        // The front flag flips only after the fade has finished, so it names the visible layer
        // once the swap is done.
        _layerBIsFront = incomingIsB;
    }

    private static async Task FadeInAsync(Grid incoming, TimeSpan duration)
    {
        // Zero or negative duration (including the Cut transition) shows the layer at once.
        if (duration <= TimeSpan.Zero)
        {
            incoming.Opacity = 1;
            return;
        }

        var animation = new Animation
        {
            Duration = duration,
            Easing = new SineEaseInOut(),
            FillMode = FillMode.Forward,
        };
        animation.Children.Add(new KeyFrame
        {
            Cue = new Cue(0d),
            Setters = { new Setter(OpacityProperty, 0d) },
        });
        animation.Children.Add(new KeyFrame
        {
            Cue = new Cue(1d),
            Setters = { new Setter(OpacityProperty, 1d) },
        });

        // The awaited task completes when the animation has finished.
        await animation.RunAsync(incoming).ConfigureAwait(true);
        // Sets the local value so the layer stays fully opaque once the animation no longer
        // applies.
        incoming.Opacity = 1;
    }

    /// <summary>Paints a descriptor into one layer. Clearing the prior content is done by the
    /// caller (ClearLayer) after the next show instead of here.</summary>
    private void RenderInto(bool useLayerB, SlideDescriptor slide)
    {
        Image image = useLayerB ? _imageB : _imageA;
        ContentControl view = useLayerB ? _contentB : _contentA;

        switch (slide)
        {
            case SlideDescriptor.Image picture:
                // Takes the preloaded bitmap when it's for this path, else decodes it now.
                image.Source = TakePreloaded(picture.AssetPath)
                    ?? AvaloniaSlideImageLoader.TryLoad(picture.AssetPath);
                image.IsVisible = image.Source is not null;
                // A picture that can't be loaded shows the fallback view in place of an empty
                // image.
                view.Content = image.Source is null ? BuildFallback(SlideScheduler.NoUsableMediaReason) : null;
                break;

            case SlideDescriptor.Seed seed:
                // The seed picture's file is picked for the current window size; a
                // missing or undecodable file falls back like any other picture.
                string seedPath = SeedSlideshow.PathFor(
                    seed.Picture, ClientSize.Width, ClientSize.Height);
                image.Source = TakePreloaded(seedPath)
                    ?? AvaloniaSlideImageLoader.TryLoad(seedPath);
                image.IsVisible = image.Source is not null;
                view.Content = image.Source is null ? BuildFallback(SlideScheduler.NoUsableMediaReason) : null;
                break;

            case SlideDescriptor.Weather weather:
                image.Source = null;
                image.IsVisible = false;
                // Reuses a weather view the layer already holds instead of building a new one.
                WeatherSlideView weatherView = view.Content as WeatherSlideView ?? new WeatherSlideView();
                weatherView.Update(weather.Snapshot);
                view.Content = weatherView;
                break;

            case SlideDescriptor.ActivationRequired activation:
                image.Source = null;
                image.IsVisible = false;
                ActivationRequiredSlideView activationView =
                    view.Content as ActivationRequiredSlideView ?? new ActivationRequiredSlideView();
                activationView.Update(activation.TrialRemaining);
                view.Content = activationView;
                break;

            case SlideDescriptor.SharingMisconfigured:
                image.Source = null;
                image.IsVisible = false;
                view.Content = view.Content as SharingMisconfiguredSlideView
                    ?? new SharingMisconfiguredSlideView();
                break;

            default:
                image.Source = null;
                image.IsVisible = false;
                // Covers Fallback and any descriptor not matched above. Without a reason, the
                // generic text is shown.
                view.Content = BuildFallback((slide as SlideDescriptor.Fallback)?.Reason ?? SlideScheduler.NoUsableMediaReason);
                break;
        }
    }

    private void UpdateLicenseBadge(PlaybackState state)
    {
        // The badge shows whenever the adopted state is unlicensed and hides again once it is
        // licensed.
        _licenseBadge.IsVisible = !state.IsLicensed;
    }

    private static FallbackSlideView BuildFallback(string reason)
    {
        var fallback = new FallbackSlideView();
        fallback.Update(reason);
        return fallback;
    }

    /// <summary>Empties one layer's image and view, and frees the picture it held.</summary>
    private void ClearLayer(bool useLayerB)
    {
        Image image = useLayerB ? _imageB : _imageA;
        ContentControl view = useLayerB ? _contentB : _contentA;
        var bitmap = image.Source as Bitmap;
        image.Source = null;
        bitmap?.Dispose();
        view.Content = null;
    }

    /// <summary>Applies the scaling setting to both layer images.</summary>
    private void ApplyScaling(ImageScaling scaling)
    {
        // The Fill setting fills the screen and crops the overflow (UniformToFill); any other
        // value fits the whole picture inside it (Uniform).
        Stretch stretch = scaling == ImageScaling.Fill ? Stretch.UniformToFill : Stretch.Uniform;
        _imageA.Stretch = stretch;
        _imageB.Stretch = stretch;
    }

    /// <summary>The pre-decoded bitmap for <paramref name="path"/>, if the preload already
    /// decoded it; it is handed over once and then forgotten.</summary>
    private Bitmap? TakePreloaded(string path)
    {
        // Paths must match exactly (ordinal, case-sensitive); anything else is a miss and the
        // caller decodes fresh.
        if (_preloaded is null || !string.Equals(_preloadedPath, path, StringComparison.Ordinal))
            return null;
        Bitmap? bitmap = _preloaded;
        _preloaded = null;
        _preloadedPath = null;
        return bitmap;
    }

    /// <summary>
    /// Decodes the next slide's picture in the background while the current one holds.
    /// A prediction only: the boundary paints whatever slide is current, so a wrong
    /// prediction just wastes one decode.
    /// </summary>
    private void BeginPreload()
    {
        string? path = _host.NextAfter() switch
        {
            SlideDescriptor.Image picture => picture.AssetPath,
            SlideDescriptor.Seed seed => SeedSlideshow.PathFor(
                seed.Picture, ClientSize.Width, ClientSize.Height),
            _ => null,    // other slides have no picture to preload
        };

        if (path is null)
        {
            // The next slide has no picture, so any earlier preload is freed rather than kept.
            _preloaded?.Dispose();
            _preloaded = null;
            _preloadedPath = null;
            return;
        }
        // The next picture is already decoded, so another decode would be wasted.
        if (string.Equals(_preloadedPath, path, StringComparison.Ordinal)) return;

        // Decodes off the UI thread. Only a completed decode reaches the continuation, so
        // task.Result can't rethrow a fault there.
        _ = Task.Run(() => AvaloniaSlideImageLoader.TryLoad(path))
            .ContinueWith(task =>
            {
                // An undecodable image leaves the preload as it is.
                if (task.Result is null) return;
                // The preload fields are only read and written on the UI thread. Background
                // priority keeps this hand-over behind rendering work.
                Dispatcher.UIThread.Post(() =>
                {
                    // A newer preload replaces an unused older one, which is freed.
                    _preloaded?.Dispose();
                    _preloaded = task.Result;
                    _preloadedPath = path;
                }, DispatcherPriority.Background);
            }, CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
    }
}
