/*
 * Starts the Linux signage player. Package removal can call it with a flag that only reverts the
 * greetd autologin and exits. Otherwise it checks OS support and takes a single-instance lock. It
 * then builds services, the player host and the kiosk controller before any UI exists, and hands
 * Avalonia a factory that chains terms, then setup (needs root), then the player window. Each
 * refusal maps to its own exit code: 5 unsupported OS, 3 already running, 6 lock error, 4 not
 * root. The services, host and kiosk controller are disposed after the UI lifetime returns.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Signage.Core.Identity;
using Signage.Linux.Identity;
using Signage.Linux.Kiosk;
using Signage.Linux.Media;
using Signage.Player;

namespace Signage.Linux;

public static class Program
{
    /// <summary>
    /// Shared-state root used by this build. Linux builds share one /var/lib/adaptive-solo-data for both root setup and the kiosk user.
    /// </summary>
    public const string LinuxSharedStateRoot = "/var/lib/adaptive-solo-data";

    [STAThread]
    public static int Main(string[] args)
    {
        // --uninstall-revert-greetd-autologin runs as root during package removal (installer/linux/prerm.sh)
        // before any single-instance or UI machinery applies.
        if (args.Length > 0 && args[0] == "--uninstall-revert-greetd-autologin")
        {
            // This branch runs before the OS check and the lock, so removal still works while
            // another instance holds the lock.
            return RunUninstallRevertGreetdAutologin();
        }

        var compatibility = OsCompatibility.Check();
        if (!compatibility.IsSupported)
        {
            Console.Error.WriteLine(compatibility.Message);
            return 5;
        }

        // The using declaration keeps the lock until Main returns, which covers the whole Avalonia
        // lifetime below.
        using var guard = SingleInstanceGuard.TryAcquire(null);
        switch (guard.Outcome)
        {
            case SingleInstanceLockOutcome.HeldByAnotherInstance:
                Console.Error.WriteLine(
                    "Adaptive Solo is already running on this machine (lock held at "
                    + SingleInstanceGuard.DefaultLockPath
                    + "); exiting rather than fighting the running instance for the display.");
                return 3;

            case SingleInstanceLockOutcome.ConfigurationError:
                Console.Error.WriteLine(
                    "Adaptive Solo could not create its single-instance lock at /run/adaptive-solo/adaptive-solo.lock"
                    + (guard.Error is not null ? $": {guard.Error.Message}" : ".")
                    + " This is a configuration error (the lock directory should be created by installer/linux/postinst.sh / the shipped tmpfiles.d entry), not "
                    + "evidence of another running instance -- fix the directory ownership/permissions rather than "
                    + "assuming the player is already up.");
                return 6;

            // Any outcome not handled above falls through to a normal start, the same as a
            // successful acquisition.
            case SingleInstanceLockOutcome.Acquired:
            default:
                // These start null so the finally block only disposes what RunAsync actually
                // returned; if RunAsync throws, nothing is disposed and the exception propagates.
                AppServices? capturedServices = null;
                PlayerHost? capturedHost = null;
                LinuxKioskController? capturedKiosk = null;

                try
                {
                    // Blocks Main until async startup finishes; the awaits inside use
                    // ConfigureAwait(false), and no UI thread exists yet.
                    var (services, host, kiosk, settings) = RunAsync(args).GetAwaiter().GetResult();
                    capturedServices = services;
                    capturedHost = host;
                    capturedKiosk = kiosk;

                    var needsSetup = !settings.FirstSetupCompleted;
                    // Root is only demanded when setup is still pending; an already configured
                    // player may run as the kiosk user.
                    if (needsSetup && !RootRequirement.IsRoot())
                    {
                        Console.Error.WriteLine(RootRequirement.NotRootMessage);
                        services.Log.Write("linux-shell", "setup wizard refused to start: not running as root.");
                        return 4;
                    }

                    var termsStore = TermsAcceptanceStore.For(services.Paths);
                    var needsTerms = termsStore.Decide(TermsOfUse.TermsVersion) == TermsDecision.MustShow;
                    // Both flags are computed once here and captured. With terms pending, setup or
                    // playback is deferred behind the terms window, because createNext only runs
                    // after acceptance.
                    App.MainWindowFactory = () => needsTerms
                        ? CreateTermsWindow(termsStore, capturedServices, () => needsSetup
                            ? CreateSetupWindow(capturedServices, capturedHost, capturedKiosk, settings)
                            : CreatePlayerWindow(capturedHost, capturedKiosk, capturedServices))
                        : needsSetup
                            ? CreateSetupWindow(capturedServices, capturedHost, capturedKiosk, settings)
                            : CreatePlayerWindow(capturedHost, capturedKiosk, capturedServices);

                    // With OnExplicitShutdown, closing the terms or setup window while swapping to
                    // the next one does not end the app; it exits only through an explicit
                    // Shutdown call, whose code Main returns.
                    return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
                }
                finally
                {
                    // Disposal runs in reverse of construction: kiosk and host are built on
                    // services, so services go last.
                    capturedKiosk?.Dispose();
                    if (capturedHost is not null)
                    {
                        capturedHost.DisposeAsync().AsTask().GetAwaiter().GetResult();
                    }

                    if (capturedServices is not null)
                    {
                        capturedServices.DisposeAsync().AsTask().GetAwaiter().GetResult();
                    }
                }
        }
    }

    /// <summary>
    /// First-run terms of use, shown before setup or playback. Declining shuts the app down without
    /// changing anything persistent; accepting records the acknowledged terms version.
    /// </summary>
    internal static Window CreateTermsWindow(
        TermsAcceptanceStore store,
        AppServices services,
        Func<Window> createNext)
    {
        var window = new TermsWindow();
        window.Answered += (_, agreed) => OnTermsAnswered(agreed, store, services, createNext);

        return window;
    }

    private static void OnTermsAnswered(
        bool agreed,
        TermsAcceptanceStore store,
        AppServices services,
        Func<Window> createNext)
    {
        // If the lifetime is not classic desktop, this is null: decline skips Shutdown and
        // acceptance skips setting MainWindow.
        var lifetime = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        if (!agreed)
        {
            services.Log.Write("linux-shell", "terms of use declined; shutting down.");
            // Exit code 2 marks a user refusal, the same code a cancelled setup uses.
            lifetime?.Shutdown(2);
            return;
        }

        try
        {
            store.RecordAcceptance(
                DateTimeOffset.UtcNow,
                TermsGate.CurrentAppVersion(),
                TermsOfUse.TermsVersion);
            services.Log.Write(
                "linux-shell",
                $"terms of use accepted (version {TermsOfUse.TermsVersion}).");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            services.Log.Write("linux-shell", "terms acceptance could not be saved: " + ex.Message);
        }

        var next = createNext();
        if (lifetime is not null)
        {
            // MainWindow is reassigned before Show so the lifetime tracks the new window rather
            // than the answered one.
            lifetime.MainWindow = next;
        }

        next.Show();
    }

    static Window CreatePlayerWindow(PlayerHost host, LinuxKioskController kiosk, AppServices services)
    {
        var window = new PlayerWindow(host, kiosk, services);
        // The task is discarded but never faults unobserved, because the helper catches and logs
        // every exception; playback starts when the window is created, before it is shown.
        _ = StartPlaybackLoggingFailureAsync(window, services);
        return window;
    }

    static Window CreateSetupWindow(
        AppServices services,
        PlayerHost host,
        LinuxKioskController kiosk,
        PlayerSettings settings)
    {
        var window = new SetupWindow(services, host, kiosk, settings);
        window.SetupFinished += (_, completed) => OnSetupFinished(completed, services, host, kiosk);

        return window;
    }

    private static void OnSetupFinished(
        bool completed,
        AppServices services,
        PlayerHost host,
        LinuxKioskController kiosk)
    {
        var lifetime = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        if (!completed)
        {
            services.Log.Write("linux-shell", "setup was cancelled; shutting down.");
            // Shuts down with code 2 instead of running the player unconfigured.
            lifetime?.Shutdown(2);
            return;
        }

        var next = CreatePlayerWindow(host, kiosk, services);
        if (lifetime is not null)
        {
            lifetime.MainWindow = next;
        }

        // Setup ran as root and may have written root-owned files; ownership is returned to the
        // kiosk account before the player window appears.
        EnsureLinuxStateOwnership(LinuxSharedStateRoot);

        next.Show();
    }

    /// <summary>
    /// Hands <paramref name="root"/> back to the kiosk account when running as root.
    /// </summary>
    private static void EnsureLinuxStateOwnership(string root)
    {
        // Without root, chown could not change ownership, so the step is skipped silently.
        if (!RootRequirement.IsRoot())
        {
            return;
        }

        try
        {
            using var chown = Process.Start(
                new ProcessStartInfo("chown")
                {
                    ArgumentList = { "-R", "adaptivesolo-kiosk:adaptivesolo-kiosk", root },
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                });
            // The error output is read to its end first, so chown never blocks on a full pipe.
            chown?.StandardError.ReadToEnd();
            // Process.Start can return null, so both calls are null-conditional; chown's exit code
            // is not inspected.
            chown?.WaitForExit();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException)
        {
            Console.Error.WriteLine($"warning: could not chown {root} to adaptivesolo-kiosk: {ex.Message}");
        }
    }

    /// <summary>
    /// Undoes the greetd autologin during package removal; see
    /// <see cref="Kiosk.GreetdAutologinConfigurator"/>.
    /// </summary>
    private static int RunUninstallRevertGreetdAutologin()
    {
        if (!RootRequirement.IsRoot())
        {
            Console.Error.WriteLine(
                "--uninstall-revert-greetd-autologin must run as root; it is only ever invoked by installer/linux/prerm.sh during package removal.");
            return 4;
        }

        try
        {
            // Only RevertAsync is used here, and it runs synchronously because package removal
            // waits on this process's exit code.
            var configurator = new Kiosk.GreetdAutologinConfigurator(null, null, null, null);
            var result = configurator.RevertAsync(CancellationToken.None).GetAwaiter().GetResult();
            Console.WriteLine(result.Summary);
            // Exit code 0 means the revert succeeded; 1 covers both a reported failure and an
            // exception.
            return result.Succeeded ? 0 : 1;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("greetd autologin revert failed: " + ex.Message);
            return 1;
        }
    }

    private static async Task<(AppServices Services, PlayerHost Host, LinuxKioskController Kiosk, PlayerSettings Settings)> RunAsync(string[] args)
    {
        // Uses the shared root constant so root setup and the kiosk user resolve the same paths;
        // EnsureCreated makes the directories before anything writes to them.
        var paths = AppPaths.ForLocalAppData(LinuxSharedStateRoot).EnsureCreated();

        // Repairs ownership of state a previous launch left root-owned, so it does not survive
        // a restart as unwritable.
        EnsureLinuxStateOwnership(paths.Root);

        var clock = new SystemClock();
        // The device identity is keyed from a file under the shared state, so it stays stable
        // across runs and accounts.
        var identity = new SoftwareDeviceIdentity(paths.DeviceKeyPath, new LinuxIdentityComponentSource(), clock);
        var services = await AppServices.CreateAsync(paths, clock, identity, new AvaloniaMediaValidator(), http: AppServices.CreateProviderHttpClient).ConfigureAwait(false);

        var host = new PlayerHost(services);
        var kiosk = new LinuxKioskController(services.Log);

        // The capabilities are only logged here; nothing below branches on them.
        var capabilities = await kiosk.DetectCapabilitiesAsync().ConfigureAwait(false);
        services.Log.Write(
            "linux-shell",
            $"kiosk capabilities: shellLauncher={capabilities.ShellLauncherEligible} " +
            $"assignedAccess={capabilities.AssignedAccessEligible} edition={capabilities.WindowsEditionName}");
        // Awaited before settings load, so its findings are logged ahead of any setup or playback
        // decision.
        await ScreenLockRegressionWatchdog.CheckAsync(services.Log).ConfigureAwait(false);

        // These settings feed FirstSetupCompleted in Main and are handed to the setup window.
        var settings = await services.Settings.LoadAsync(CancellationToken.None).ConfigureAwait(false);

        return (services, host, kiosk, settings);
    }

    private static async Task StartPlaybackLoggingFailureAsync(PlayerWindow window, AppServices services)
    {
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the logging in the catch
            // runs there.
            await window.StartPlaybackAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // The whole exception, including its stack trace, is logged; the player window stays
            // open without playback.
            services.Log.Write("linux-shell", "playback start failed: " + ex);
        }
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
