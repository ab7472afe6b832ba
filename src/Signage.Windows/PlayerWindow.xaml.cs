using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Signage.Player;
using Signage.Windows.Kiosk;
using Signage.Windows.Media;
using Signage.Windows.Views;

namespace Signage.Windows;

/// <summary>
/// The desktop slideshow surface: it renders exactly what the portable <see cref="PlayerHost"/>
/// tells it to render and owns nothing else. <see cref="_timer"/> only knows "the next slide is
/// due", and <see cref="OnSlideBoundary"/> asks the host rather than picking anything itself.
/// </summary>
public partial class PlayerWindow : Window
{
    private const int WmDisplayChange = 0x007E;

    private readonly PlayerHost _host;
    private readonly WindowsKioskController _kiosk;
    private readonly AppServices _services;
    private readonly DispatcherTimer _timer = new(DispatcherPriority.Normal);
    private readonly CancellationTokenSource _cts = new();
    private readonly RoutedCommand _maintenanceCommand = new();
    private bool _layerBIsFront;
    private bool _maintenanceOpen;
    private string? _preloadedPath;
    private BitmapSource? _preloaded;

    public PlayerWindow(PlayerHost host, WindowsKioskController kiosk, AppServices services)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(kiosk);
        ArgumentNullException.ThrowIfNull(services);

        _host = host;
        _kiosk = kiosk;
        _services = services;
        InitializeComponent();
        CommandBindings.Add(new CommandBinding(_maintenanceCommand, OnMaintenanceRequested));
        if (new KeyGestureConverter().ConvertFromInvariantString(MaintenanceAccess.HotkeyGesture) is KeyGesture gesture)
        {
            InputBindings.Add(new KeyBinding(_maintenanceCommand, gesture));
        }
        _timer.Tick += OnSlideBoundary;
    }

    /// <summary>
    /// Starts the shared playback loop and shows the first slide. The kiosk targets this window
    /// before going full screen so it lands on the monitor the operator selected, and only after
    /// the first slide is composed does the window take the display.
    /// </summary>
    public async Task StartPlaybackAsync()
    {
        var start = await _host.StartAsync(_cts.Token).ConfigureAwait(true);

        // The kiosk is given this window and its monitor before anything is shown, so the
        // placement uses the operator's selected monitor.
        _kiosk.Target = this;
        _kiosk.PreferredMonitorId = start.Settings.SelectedMonitorId;
        _kiosk.AttachCursorAutoHide(this);

        ApplyScaling(start.Settings.Scaling);
        RenderInto(useLayerB: _layerBIsFront, slide: start.InitialSlide);
        UpdateLicenseBadge(_host.Scheduler.AdoptedState);
        // Decode the incoming slide now (as slide k+1 for the first advance), off the UI thread.
        BeginPreload();
        _timer.Interval = start.Settings.SlideDuration;
        _timer.Start();
        // Full screen is entered last, after the first slide is composed and the timer is running.
        await _kiosk.EnterFullScreenAsync(_cts.Token).ConfigureAwait(true);
    }

    /// <summary>
    /// Stops the timer, cancels pending work and stops the shared playback loop.
    /// </summary>
    public async Task StopPlaybackAsync()
    {
        _timer.Stop();
        // Cancelling first makes an in-flight boundary end through its cancellation path instead
        // of restarting the timer.
        await _cts.CancelAsync().ConfigureAwait(true);
        try
        {
            // CancellationToken.None is passed because _cts has just been cancelled. Passing it
            // would abort the host's own stop.
            await _host.StopAsync(CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _services.Log.Write("player", "stop failed: " + ex.Message);
        }
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Re-apply the full-screen placement whenever the display configuration changes.
        if (PresentationSource.FromVisual(this) is HwndSource hwndSource)
        {
            hwndSource.AddHook(OnWindowMessage);
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        _timer.Tick -= OnSlideBoundary;
        // _cts is disposed here. Callers are expected to have stopped playback before the window
        // closes.
        _cts.Dispose();
        base.OnClosed(e);
    }

    private nint OnWindowMessage(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == WmDisplayChange)
        {
            // The placement is deferred to the dispatcher at Background priority, so it runs after
            // the display-change message has been fully handled. The message is left unhandled so
            // default processing still happens.
            _ = Dispatcher.BeginInvoke(new Action(() => _kiosk.ApplyPlacement(this)), DispatcherPriority.Background);
        }
        return 0;
    }

    /// <summary>
    /// The timer is stopped on entry and restarted only at the end, so at most one boundary runs at
    /// a time however long the advance, decode or fade takes.
    /// </summary>
    private async void OnSlideBoundary(object? sender, EventArgs e)
    {
        // Stopped first so a slow decode or download can never overlap the next tick.
        _timer.Stop();
        var boundary = Stopwatch.StartNew();
        try
        {
            var slide = await _host.AdvanceAsync(_cts.Token).ConfigureAwait(true);
            // Scaling can change mid-run (operator maintenance), so re-assert it here.
            ApplyScaling(_host.Settings.Scaling);
            await ShowAsync(slide).ConfigureAwait(true);
            UpdateLicenseBadge(_host.Scheduler.AdoptedState); // slide activations can change licensing
            BeginPreload();
            // Hold the dwell to its contract, correcting for the time the boundary itself took.
            var remaining = _host.Settings.SlideDuration - boundary.Elapsed;
            // Worked example: with a 10 s dwell and a boundary that took 1.4 s, the next tick
            // waits 8.6 s. If the boundary overran, the wait is held at a 1 s floor instead of
            // going to zero or negative.
            _timer.Interval = remaining > TimeSpan.FromSeconds(1) ? remaining : TimeSpan.FromSeconds(1);
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes from StopPlaybackAsync, so the timer is deliberately left stopped
            // here.
            return;
        }
        catch (Exception ex)
        {
            // Any other failure is logged and the loop carries on, so one bad slide does not end
            // playback.
            _services.Log.Write("player", "slide advance failed: " + ex.Message);
        }
        // A cancelled stop must not re-arm the timer, or ticks would keep calling into a host that
        // has already been stopped.
        if (!_cts.IsCancellationRequested)
        {
            _timer.Start();
        }
    }

    private void OnMaintenanceRequested(object sender, ExecutedRoutedEventArgs e)
    {
        // This guard stops a second key press from opening a second dialog while ShowDialog is
        // running.
        if (_maintenanceOpen)
        {
            return;
        }
        _maintenanceOpen = true;
        try
        {
            // The dialog's own mouse activity must not hide a cursor the operator is using.
            _kiosk.SuspendCursorAutoHide();
            new MaintenanceWindow(_services, _host, _kiosk) { Owner = this }.ShowDialog();
            // Maintenance can change the selected monitor and the scaling: apply whatever the
            // effective settings now say, immediately and to the live timer.
            _kiosk.PreferredMonitorId = _host.Settings.SelectedMonitorId;
            ApplyScaling(_host.Settings.Scaling);
            // The new duration goes straight onto the live timer. If a boundary is in progress, it
            // overwrites this with its own corrected interval.
            _timer.Interval = _host.Settings.SlideDuration;
            _kiosk.ApplyPlacement(this);
        }
        catch (Exception ex)
        {
            _services.Log.Write("maintenance", "window failed: " + ex.Message);
        }
        finally
        {
            // Resume and the flag reset happen in finally, so a failed dialog never leaves the
            // cursor auto-hide suspended or maintenance locked out.
            _kiosk.ResumeCursorAutoHide();
            _maintenanceOpen = false;
        }
    }

    private async Task ShowAsync(SlideDescriptor slide)
    {
        // The incoming layer is always the one currently at the back. _layerBIsFront is flipped
        // only after the fade has finished, so a fade that throws leaves the old front layer
        // recorded as front.
        bool incomingIsB = !_layerBIsFront;
        RenderInto(useLayerB: incomingIsB, slide: slide);

        var incoming = incomingIsB ? LayerB : LayerA;
        var outgoing = incomingIsB ? LayerA : LayerB;
        // The incoming layer is raised above the outgoing one so the fade draws over the old slide
        // instead of beneath it.
        Panel.SetZIndex(incoming, 1);
        Panel.SetZIndex(outgoing, 0);
        // A Cut transition is instant; otherwise the configured transition duration applies.
        TimeSpan duration = _host.Settings.Transition == SlideTransition.Cut
            ? TimeSpan.Zero
            : _host.Settings.TransitionDuration;

        await FadeInAsync(incoming, duration).ConfigureAwait(true);
        // Drop any animation on the outgoing layer before hiding it.
        outgoing.BeginAnimation(OpacityProperty, null);
        // Setting the base value only takes effect once any animation has been removed, which the
        // line above does.
        outgoing.Opacity = 0;
        // Only the layer that just went under drops its content: the new front layer keeps its
        // rendered slide.
        ClearLayer(useLayerB: !incomingIsB);
        _layerBIsFront = incomingIsB;
    }

    /// <summary>
    /// Fades the composed incoming layer to full opacity. <paramref name="duration"/> of
    /// zero is a Cut.
    /// </summary>
    private static Task FadeInAsync(UIElement incoming, TimeSpan duration)
    {
        // The layer's base value is full opacity, so it stays visible once the fade ends.
        incoming.BeginAnimation(OpacityProperty, null);
        // The base value is set before the animation starts. Because FillBehavior.Stop drops the
        // animated value when the fade ends, opacity then falls back to this 1.0.
        incoming.Opacity = 1.0;
        // A zero or negative duration completes at once with the layer fully shown.
        if (duration <= TimeSpan.Zero)
        {
            return Task.CompletedTask;
        }

        var completion = new TaskCompletionSource();
        var fade = new DoubleAnimation(0, 1, new Duration(duration))
        {
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            FillBehavior = FillBehavior.Stop,
        };
        // The task completes from the Completed event. TrySetResult tolerates the event being
        // raised more than once.
        fade.Completed += (_, _) => completion.TrySetResult();
        incoming.BeginAnimation(OpacityProperty, fade);
        return completion.Task;
    }

    /// <summary>
    /// Composes one layer: an image goes through the pre-decoded slot (else a synchronous decode),
    /// a weather slide through the layer's <see cref="WeatherSlideView"/>, and anything the host
    /// cannot render (a failed load, a Fallback) through a <see cref="FallbackSlideView"/> text
    /// view, never silent black. An existing content view of the same kind is reused.
    /// </summary>
    private void RenderInto(bool useLayerB, SlideDescriptor slide)
    {
        Image image = useLayerB ? ImageB : ImageA;
        ContentControl content = useLayerB ? ContentB : ContentA;

        switch (slide)
        {
            case SlideDescriptor.Image picture:
                // A null result from both the preload slot and the direct load collapses the image
                // and shows the fallback text, so a missing file never renders as plain black.
                image.Source = TakePreloaded(picture.AssetPath) ?? SlideImageLoader.TryLoad(picture.AssetPath);
                image.Visibility = image.Source == null ? Visibility.Collapsed : Visibility.Visible;
                content.Content = image.Source == null ? BuildFallback(SlideScheduler.NoUsableMediaReason) : null;
                break;
            case SlideDescriptor.Seed seed:
                // The built-in seed pictures render through this layer's image path.
                string seedPath = SeedSlideshow.PathFor(seed.Picture, ActualWidth, ActualHeight);
                image.Source = TakePreloaded(seedPath) ?? SlideImageLoader.TryLoad(seedPath);
                image.Visibility = image.Source == null ? Visibility.Collapsed : Visibility.Visible;
                content.Content = image.Source == null ? BuildFallback(SlideScheduler.NoUsableMediaReason) : null;
                break;
            case SlideDescriptor.Weather weather:
                image.Source = null;
                image.Visibility = Visibility.Collapsed;
                // An existing view of the same type is reused and only updated. A different view
                // kind is replaced.
                var weatherView = content.Content as WeatherSlideView ?? new WeatherSlideView();
                weatherView.Update(weather.Snapshot);
                content.Content = weatherView;
                break;
            case SlideDescriptor.ActivationRequired activationRequired:
                image.Source = null;
                image.Visibility = Visibility.Collapsed;
                var activationView = content.Content as ActivationRequiredSlideView ?? new ActivationRequiredSlideView();
                activationView.Update(activationRequired.TrialRemaining);
                content.Content = activationView;
                break;
            case SlideDescriptor.SharingMisconfigured:
                image.Source = null;
                image.Visibility = Visibility.Collapsed;
                content.Content = content.Content is SharingMisconfiguredSlideView existingMisconfigured
                    ? existingMisconfigured
                    : new SharingMisconfiguredSlideView();
                break;
            default:
                image.Source = null;
                image.Visibility = Visibility.Collapsed;
                // Only a Fallback slide supplies its own reason. Any other unhandled kind uses the
                // generic text.
                content.Content = BuildFallback(slide is SlideDescriptor.Fallback fallback ? fallback.Reason : SlideScheduler.NoUsableMediaReason);
                break;
        }
    }

    // The license notice is shown only while playback is unlicensed.
    private void UpdateLicenseBadge(PlaybackState state) =>
        LicenseBadge.Visibility = state.IsLicensed ? Visibility.Collapsed : Visibility.Visible;

    private static FallbackSlideView BuildFallback(string reason)
    {
        var view = new FallbackSlideView();
        view.Update(reason);
        return view;
    }

    private void ClearLayer(bool useLayerB)
    {
        if (useLayerB)
        {
            ImageB.Source = null;
            ContentB.Content = null;
        }
        else
        {
            ImageA.Source = null;
            ContentA.Content = null;
        }
    }

    /// <summary>
    /// Applies the saved scaling to both layers' images.
    /// </summary>
    private void ApplyScaling(ImageScaling scaling)
    {
        // Fill covers the screen and crops the overflow (UniformToFill); Fit shows the whole picture.
        var stretch = scaling == ImageScaling.Fill ? Stretch.UniformToFill : Stretch.Uniform;
        ImageA.Stretch = stretch;
        ImageB.Stretch = stretch;
    }

    /// <summary>
    /// The preloaded slot for the incoming slide (slide k+1): returned only when its path is
    /// still the next slide — otherwise null, and the caller decodes synchronously as before.
    /// </summary>
    private BitmapSource? TakePreloaded(string path)
    {
        // Ordinal comparison: a path that differs only in case or culture counts as a different
        // slide and is decoded again.
        if (_preloaded == null || !string.Equals(_preloadedPath, path, StringComparison.Ordinal))
        {
            return null;
        }
        // Taking the bitmap empties the slot, so a preloaded bitmap is used at most once.
        var bitmap = _preloaded;
        _preloaded = null;
        _preloadedPath = null;
        return bitmap;
    }

    /// <summary>
    /// Decodes slide k+1's image into the preload slot off the UI thread, so swapping it into the
    /// incoming layer costs nothing at the boundary; any other kind of slide clears the slot.
    /// </summary>
    private void BeginPreload()
    {
        // Only image and seed slides have a file to decode. Any other kind of next slide empties
        // the slot.
        string? path = _host.NextAfter() switch
        {
            SlideDescriptor.Image slide => slide.AssetPath,
            SlideDescriptor.Seed seed => SeedSlideshow.PathFor(seed.Picture, ActualWidth, ActualHeight),
            _ => null,
        };
        if (path == null)
        {
            _preloaded = null;
            _preloadedPath = null;
            return;
        }
        // The slot already holds this path, so no second decode is started.
        if (string.Equals(_preloadedPath, path, StringComparison.Ordinal))
        {
            return;
        }

        // The decode runs on the thread pool. Only a successful, non-null result reaches the slot,
        // and it is written back on the dispatcher, so the fields are only ever touched on the UI
        // thread. A failed or null decode leaves the slot as it was, and RenderInto falls back to
        // a synchronous load.
        _ = Task.Run(() => SlideImageLoader.TryLoad(path)).ContinueWith(
            task =>
            {
                var bitmap = task.Result;
                if (bitmap != null)
                {
                    // Background priority lets the write land after any pending boundary work. If
                    // the next slide has changed by then, TakePreloaded rejects the path.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        _preloaded = bitmap;
                        _preloadedPath = path;
                    }), DispatcherPriority.Background);
                }
            },
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnRanToCompletion,
            TaskScheduler.Default);
    }
}
