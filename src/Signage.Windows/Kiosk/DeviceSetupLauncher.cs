using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Signage.Player;
using Signage.Player.DeviceSetup;

namespace Signage.Windows.Kiosk;

/// <summary>
/// Applies a <see cref="DedicatedDevicePlan"/> by relaunching this executable
/// as administrator.
///
/// The plan is written to a temporary file, and the executable starts itself
/// through an explicit <c>runas</c>, which raises the UAC prompt. The elevated
/// copy hosts DeviceHelperEntryPoint, which shows the confirmation window and
/// writes a result file back; this process waits for it to exit and reads it.
///
/// A UAC refusal comes back as a failed result saying nothing was changed.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DeviceSetupLauncher
{
    /// The switch the elevated copy is started with to turn a plan into the
    /// changes.
    public const string ConfigureSwitch = "--configure-device";

    /// The switches for the reverse job.
    public const string UnconfigureSwitch = "--unconfigure-device";
    /// <summary>
    /// Only the undo job reads this, and the account is removed only if the recorded state marks it
    /// as created by setup.
    /// </summary>
    public const string DeleteAccountSwitch = "--delete-account";

    /// The bound on a helper that has stopped answering, whatever the user
    /// does with it.
    public static readonly TimeSpan HelperTimeout = TimeSpan.FromMinutes(30);

    private readonly RotatingFileLogger _log;

    public DeviceSetupLauncher(RotatingFileLogger log)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>
    /// Runs the elevated helper with the given plan and reports what happened.
    /// Never throws for an ordinary outcome: a decline, a missing result file
    /// and a crash all come back as a failed result, so the caller has one
    /// shape to handle.
    /// </summary>
    public Task<DeviceSetupResult> ApplyAsync(
        DedicatedDevicePlan plan, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // The null check runs before any await, so a null plan throws at the call rather than
        // inside the returned task.
        return RunAsync(plan, ct);
    }

    private async Task<DeviceSetupResult> RunAsync(
        DedicatedDevicePlan plan, CancellationToken ct)
    {
        // ProcessPath can be null, for example when the executable path cannot be determined.
        string? executable = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executable))
        {
            return DeviceSetupResult.Failed("start",
                "Adaptive Solo could not work out where it is installed.");
        }

        // Per-launch names: two concurrent launches must never share a result
        // file.
        string planPath = Path.Combine(Path.GetTempPath(),
            "adaptive-solo-device-" + Guid.NewGuid().ToString("N") + ".json");
        // The result file is derived from the plan file's name, which keeps it in the plan's
        // folder where the helper's path check accepts it.
        string resultPath = DedicatedDevicePlan.ResultPathFor(planPath);

        try
        {
            // The with-expression gives a copy carrying the result path, leaving the caller's plan
            // unchanged.
            await File.WriteAllTextAsync(planPath, (plan with { ResultPath = resultPath }).ToJson(), ct)
                .ConfigureAwait(false);

            // Verb "runas" only takes effect with UseShellExecute, which is what raises the UAC
            // prompt.
            var startInfo = new ProcessStartInfo(executable)
            {
                UseShellExecute = true,
                Verb = "runas",
            };
            startInfo.ArgumentList.Add(ConfigureSwitch);
            startInfo.ArgumentList.Add(planPath);

            using var process = Process.Start(startInfo);
            // Process.Start can return null under shell execution when no new process is reported.
            if (process is null)
            {
                return DeviceSetupResult.Failed("start",
                    "Windows did not start the setup helper.");
            }

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(HelperTimeout);
            // Caller cancellation and the timeout both surface as OperationCanceledException and
            // are caught below.
            await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            // ExitCode is only valid once the process has exited, which the wait above ensures.
            return await ReadResultAsync(resultPath, process.ExitCode, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return DeviceSetupResult.Failed("start",
                "Setting up the dedicated screen took too long and was stopped.");
        }
        catch (Win32Exception)
        {
            // A declined UAC prompt makes Process.Start throw Win32Exception, and nothing has run
            // by then.
            return DeviceSetupResult.Failed("start",
                "Administrator permission was not given, so nothing was changed.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Write("device", "helper launch failed: " + ex.Message);
            return DeviceSetupResult.Failed("start",
                "The setup helper could not be started. The details are in the player log.");
        }
        finally
        {
            // Both files go together, every path: leaving one behind would let
            // a later launch read the previous answer.
            TryDelete(planPath);
            TryDelete(resultPath);
        }
    }

    /// <summary>
    /// Reads the helper's result file; without one, the exit code decides.
    /// </summary>
    private async Task<DeviceSetupResult> ReadResultAsync(
        string resultPath, int exitCode, CancellationToken ct)
    {
        try
        {
            if (File.Exists(resultPath))
            {
                var result = DeviceSetupResult.FromJson(
                    await File.ReadAllTextAsync(resultPath, ct).ConfigureAwait(false));
                // An unparseable result falls through to the exit-code decision.
                if (result is not null) return result;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            _log.Write("device", "could not read the helper result: " + ex.Message);
        }

        // Exit code 0 without a readable result counts as success, with one generic step.
        return exitCode == 0
            ? new DeviceSetupResult(true,
                [new DeviceSetupStepResult("setup", true,
                    "The helper finished, but did not report any detail.")])
            : DeviceSetupResult.Failed("setup",
                $"The setup helper stopped with code {exitCode}. The details are in the player log.");
    }

    private void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Write("device", "could not remove a temporary file: " + ex.Message);
        }
    }
}
