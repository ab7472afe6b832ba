using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Signage.Player;

namespace Signage.Windows;

/// <summary>
/// AdaptiveSolo entry point and composition root. Single-instance through a
/// global mutex, falling back to a session-scoped one when the global mutex is
/// not accessible from this session.
/// </summary>
public partial class App : Application
{
    /// <summary>The single-instance mutex name (global).</summary>
    public const string SingleInstanceMutexName = @"Global\AdaptiveSolo";

    /// <summary>
    /// Session-scoped fallback mutex, used when the global one is not accessible.
    /// </summary>
    public const string SessionInstanceMutexName = @"Local\AdaptiveSolo";

    /// <summary>Argument that forces the setup wizard even after first-run.</summary>
    public const string SetupSwitch = "--setup";

    private readonly CancellationTokenSource _lifetime = new();
    private Mutex? _instanceMutex;
    private AppPaths _paths = null!;
    private AppServices? _services;
    private PlayerHost? _host;
    private Kiosk.WindowsKioskController? _kiosk;
    private PlayerWindow? _player;
    private bool _playerEverShown;
    private bool _instanceHeld;

    /// <summary>When set, an unhandled exception does not relaunch the process.</summary>
    public bool SuppressRelaunch { get; set; }

    /// <summary>
    /// How long a new process waits for a running instance to release the
    /// single-instance mutex.
    /// </summary>
    public static readonly TimeSpan SingleInstanceWait = TimeSpan.FromSeconds(8);

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // A device-helper invocation exits with the helper's own code.
        if (Kiosk.DeviceHelperEntryPoint.TryHandle(e.Args, out var helperExit))
        {
            // This runs before the mutex claim, so a helper invocation works while a player
            // instance is already running.
            Shutdown(helperExit);
            return;
        }

        if (!TryClaimSingleInstance())
        {
            // Exit code 2 means another instance kept the mutex past the wait; 1 is a failed
            // startup and 3 a failed playback restart.
            Shutdown(2);
            return;
        }

        // Catch everything inside the UI loop: a thrown event handler is logged
        // and playback restarted instead of ending the process.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;

        // StartAsync logs and reports its own failures.
        _ = StartAsync(e.Args);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Cancel first so pending startup work unwinds instead of keeping the
        // process pinned on exit.
        _lifetime.Cancel();
        // The kiosk and host are built from the services, so they are disposed before the
        // services.
        _kiosk?.Dispose();
        _host?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _services?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        // Release only a mutex this process actually acquired; ReleaseMutex
        // throws otherwise.
        if (_instanceHeld)
        {
            // ReleaseMutex is thread-affine; OnStartup and OnExit both run on the UI thread that
            // acquired it.
            _instanceMutex?.ReleaseMutex();
        }

        _instanceMutex?.Dispose();
        _lifetime.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Claims the application-wide single-instance mutex.
    /// </summary>
    /// <returns><see langword="true"/> if this process won the mutex.</returns>
    private bool TryClaimSingleInstance()
    {
        var deadline = DateTime.UtcNow + SingleInstanceWait;
        while (true)
        {
            try
            {
                // The out flag is true only when this call created the mutex, so it is the sole
                // proof of ownership that OnExit relies on before releasing.
                _instanceMutex = new Mutex(initiallyOwned: true, SingleInstanceMutexName, out _instanceHeld);
            }
            catch (UnauthorizedAccessException)
            {
                // The global mutex exists but is not accessible from this session;
                // fall back to the session-scoped one.
#pragma warning disable CA1416
                _instanceMutex = new Mutex(initiallyOwned: true, SessionInstanceMutexName, out _instanceHeld);
#pragma warning restore CA1416
            }

            if (_instanceHeld)
            {
                return true;
            }

            // Keeping a handle to a mutex held elsewhere keeps the named object alive, so a later
            // attempt would keep finding it already present and never create it.
            _instanceMutex?.Dispose();
            _instanceMutex = null;

            if (DateTime.UtcNow >= deadline)
            {
                return false;
            }

            // A 250 ms poll against the 8 s SingleInstanceWait gives about 32 attempts, enough for
            // a crashing copy to exit while its relaunched copy waits.
            Thread.Sleep(250);
        }
    }

    private async Task StartAsync(string[] args)
    {
        try
        {
            // The folders must exist before the terms store is read or written.
            _paths = AppPaths.ForLocalAppData().EnsureCreated();
            // The terms are answered before anything else starts.
            if (!EnsureTermsAccepted(_paths))
            {
                Shutdown();
                return;
            }

            var clock = new SystemClock();
            // The enrollment file sits beside the key, so a key path ending in device.key gives
            // device.key.enrollment.json.
            var identity = new Identity.CngDeviceIdentity(
                _paths.DeviceKeyPath + ".enrollment.json",
                new Identity.WindowsIdentityComponentSource(),
                clock);

            _services = await AppServices.CreateAsync(
                _paths,
                clock,
                identity,
                new Media.WpfMediaValidator(),
                AppServices.CreateProviderHttpClient,
                null,
                _lifetime.Token,
                null).ConfigureAwait(true);

            _host = new PlayerHost(_services);
            _kiosk = new Kiosk.WindowsKioskController(_services.Log);

            var settings = await _services.Settings.LoadAsync(_lifetime.Token).ConfigureAwait(true);

            // As at EnsureTermsAccepted: the setup dialog closes before the player window exists,
            // so the explicit mode is kept until the player is shown.
            var savedMode = ShutdownMode;
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // The switch matches case-insensitively, and setup also runs whenever first setup has
            // not been completed.
            if (args.Any(a => string.Equals(a, SetupSwitch, StringComparison.OrdinalIgnoreCase))
                || !settings.FirstSetupCompleted)
            {
                var setup = new SetupWindow(_services, _host, _kiosk, settings);
                var result = setup.ShowDialog();
                // A closed or cancelled wizard returns false or null, and either one quits.
                if (result != true)
                {
                    Shutdown();
                    return;
                }
            }

            await ShowPlayerAsync().ConfigureAwait(true);
            ShutdownMode = savedMode;
        }
        catch (Exception ex)
        {
            _services?.Log.Write("startup", "failed: " + ex);
            // Once the player has been shown, no dialog is raised, so an unattended screen is not
            // left blocked by a message box.
            if (!_playerEverShown)
            {
                MessageBox.Show(
                    @"Adaptive Solo could not start. The details are in %LOCALAPPDATA%\AdaptiveSolo\logs.",
                    "Adaptive Solo",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }

            Shutdown(1);
        }
    }

    /// <summary>
    /// Presents the terms of use and privacy notice once per version.
    /// </summary>
    /// <param name="paths">Program data locations.</param>
    /// <returns><see langword="true"/> to continue, <see langword="false"/> to quit.</returns>
    private bool EnsureTermsAccepted(AppPaths paths)
    {
        // Default ShutdownMode would end the application the moment the terms
        // window closes, before any other window exists.
        var savedMode = ShutdownMode;
        // Shutdown mode is switched to explicit before the dialog opens.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        try
        {
            return TermsGate.EnsureAccepted(
                TermsAcceptanceStore.For(paths),
                () => new TermsWindow().ShowDialog() == true,
                () => DateTimeOffset.UtcNow,
                TermsGate.CurrentAppVersion(),
                TermsOfUse.TermsVersion);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Answered in the dialog but not persisted: tell the user, carry on,
            // and the gate asks again next launch.
            MessageBox.Show(
                "Adaptive Solo couldn't save your answer to its data folder, so it will ask again next time. Check that this user can write to that folder.",
                "Adaptive Solo terms of use",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            // Returning true lets playback start even though the answer was not saved.
            return true;
        }
        finally
        {
            ShutdownMode = savedMode;
        }
    }

    private async Task ShowPlayerAsync()
    {
        // An interface error raised before startup finished building these leaves nothing to
        // restart.
        if (_services is null || _host is null || _kiosk is null)
        {
            return;
        }

        _player = new PlayerWindow(_host, _kiosk, _services);
        MainWindow = _player;
        _player.Show();
        // Set before playback starts, so a failure in StartPlaybackAsync does not show the startup
        // error dialog.
        _playerEverShown = true;
        await _player.StartPlaybackAsync().ConfigureAwait(true);
    }

    private async void OnDispatcherUnhandledException(
        object sender,
        DispatcherUnhandledExceptionEventArgs e)
    {
        _services?.Log.Write("crash", "dispatcher: " + e.Exception);
        // Set before the first await: the dispatcher reads Handled as soon as this async void
        // handler yields.
        e.Handled = true;

        // As at EnsureTermsAccepted: closing the only window would otherwise end the application
        // before the new player window exists.
        var savedMode = ShutdownMode;
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        try
        {
            if (_player is not null)
            {
                await _player.StopPlaybackAsync().ConfigureAwait(true);
                _player.Close();
                // Cleared so ShowPlayerAsync builds a fresh window rather than reusing the closed
                // one.
                _player = null;
            }

            await ShowPlayerAsync().ConfigureAwait(true);
        }
        catch (Exception restartException)
        {
            _services?.Log.Write("crash", "playback restart failed: " + restartException);
            Shutdown(3);
        }
        finally
        {
            ShutdownMode = savedMode;
        }
    }

    [SuppressMessage(
        "Reliability",
        "CA1031:Do not catch general exception types",
        Justification = "startup relaunch must not throw again")]
    private void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // This can run while the process is terminating; the relaunched copy then waits on the
        // single-instance mutex until this one has gone.
        _services?.Log.Write("crash", $"domain: {e.ExceptionObject}");

        // Without a process path there is nothing to start, so the crash ends without a relaunch.
        if (SuppressRelaunch || Environment.ProcessPath is not { } processPath)
        {
            return;
        }

        try
        {
            // Relaunch a fresh copy of this executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(processPath)
            {
                UseShellExecute = false,
            })?.Dispose();
        }
        catch (Exception ex) when (ex is IOException
            or System.ComponentModel.Win32Exception
            or InvalidOperationException)
        {
            _services?.Log.Write("crash", $"relaunch failed: {ex.Message}");
        }
    }
}
