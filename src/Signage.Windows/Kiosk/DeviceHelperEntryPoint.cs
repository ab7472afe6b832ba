using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using S = Signage.Player.DeviceSetup.DeviceHelperSwitches;
using Signage.Player;
using Signage.Player.DeviceSetup;

namespace Signage.Windows.Kiosk;

/// <summary>
/// What runs when the executable is started with <c>--configure-device</c> or
/// <c>--unconfigure-device</c>.
/// </summary>
[SupportedOSPlatform("windows")]
public static class DeviceHelperEntryPoint
{
    /// <summary>
    /// Handles a launch aimed at the helper. Returns false for anything else, so
    /// the caller carries on into the normal player. A helper launch always runs
    /// the whole job and reports the result through the exit code.
    /// </summary>
    public static bool TryHandle(IReadOnlyList<string> args, out int exitCode)
    {
        ArgumentNullException.ThrowIfNull(args);
        exitCode = 0;

        // Both switches are looked up; when both are present, configure takes precedence below.
        int configureIndex = S.IndexOf(args, DeviceSetupLauncher.ConfigureSwitch);
        int unconfigureIndex = S.IndexOf(args, DeviceSetupLauncher.UnconfigureSwitch);
        if (configureIndex < 0 && unconfigureIndex < 0) return false;

        // The helper windows close on their own; the application must not shut
        // down just because one of them did.
        if (Application.Current is { } app)
            app.ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // The log is opened only for helper launches, so a normal player start never creates it.
        using var log = new RotatingFileLogger(
            System.IO.Path.Combine(AppPaths.ForLocalAppData(null).LogRoot, "device-setup.log"));
        try
        {
            exitCode = configureIndex >= 0
                ? Configure(args, configureIndex, log)
                : Unconfigure(args, unconfigureIndex, log);
        }
        catch (Exception ex)
        {
            log.Write("device", "helper failed: " + ex.Message);
            // Exit codes: 0 success, 1 the job reported failure, 2 unusable plan or state, 3 an
            // unexpected exception.
            exitCode = 3;
        }
        return true;
    }

    /// <summary>
    /// Validates the plan, shows the confirmation window and waits for it.
    /// </summary>
    private static int Configure(
        IReadOnlyList<string> args, int index, RotatingFileLogger log)
    {
        // The path is the argument right after the switch, or null when the switch comes last.
        string? planPath = S.ValueAt(args, index + 1);
        if (planPath is null || !System.IO.File.Exists(planPath))
        {
            log.Write("device", "no plan file was given.");
            return 2;
        }
        var plan = DedicatedDevicePlan.FromJson(System.IO.File.ReadAllText(planPath));
        // A plan that fails to parse also lands here, since a null plan's Version is null rather
        // than 1.
        if (plan?.Version != DedicatedDevicePlan.CurrentVersion)
        {
            log.Write("device", "the plan file could not be read.");
            return 2;
        }
        // Checked before any window opens, so a refused plan never prompts and never has a result
        // written to its path.
        if (!DedicatedDevicePlan.IsResultPathAcceptable(planPath, plan.ResultPath))
        {
            log.Write("device", "the plan named a result path outside its own folder, so it was refused.");
            return 2;
        }

        var window = new DeviceHelperWindow(plan, log);
        window.ShowDialog();                    // returns only when the job is done
        // The result is written even for a cancelled window, so the launcher reads the "cancelled"
        // failure instead of falling back to the exit code.
        WriteResult(plan.ResultPath, window.Result, log);
        return window.Result.Succeeded ? 0 : 1;
    }

    private static int Unconfigure(
        IReadOnlyList<string> args, int index, RotatingFileLogger log)
    {
        // Without an explicit path, the machine-wide recorded state is undone.
        string statePath = S.ValueAt(args, index + 1) ?? DeviceSetupState.MachineStatePath;
        if (!System.IO.File.Exists(statePath))
        {
            // Nothing was ever applied; there is nothing to undo, and that is
            // not a failure.
            log.Write("device", "no recorded state, so there is nothing to undo.");
            return 0;
        }
        var state = DeviceSetupState.FromJson(System.IO.File.ReadAllText(statePath));
        if (state is null)
        {
            log.Write("device", "the recorded state could not be read.");
            return 2;
        }

        bool deleteAccount = S.Has(args, DeviceSetupLauncher.DeleteAccountSwitch);

        // --quiet is for callers that cannot show a screen, so the rollback runs
        // without asking.
        if (S.Has(args, S.Quiet))
        {
            var configurator = new DeviceConfigurator(log);
            // Running the rollback on the thread pool keeps its continuations off this thread,
            // which stays blocked until the rollback finishes.
            var quiet = Task.Run(() =>
                configurator.UnconfigureAsync(state, deleteAccount, CancellationToken.None))
                .GetAwaiter().GetResult();
            // The result file sits beside the state file, named by the same rule the launcher
            // uses.
            WriteResult(DedicatedDevicePlan.ResultPathFor(statePath), quiet, log);
            return quiet.Succeeded ? 0 : 1;
        }

        var window = new DeviceHelperWindow(state, deleteAccount, log);
        window.ShowDialog();
        WriteResult(DedicatedDevicePlan.ResultPathFor(statePath), window.Result, log);
        return window.Result.Succeeded ? 0 : 1;
    }

    /// <summary>
    /// Best effort only: a result that cannot be written costs the launcher the
    /// detailed outcome, not the changes themselves.
    /// </summary>
    private static void WriteResult(
        string path, DeviceSetupResult result, RotatingFileLogger log)
    {
        try { System.IO.File.WriteAllText(path, result.ToJson()); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            log.Write("device", "could not write the result file: " + ex.Message);
        }
    }
}
