using System.Text;
using Signage.Player;
using Signage.Player.DeviceSetup;

namespace Signage.Linux.Kiosk;

/// <summary>
/// Signs the kiosk account in at boot through greetd's [initial_session], keeping the rest of
/// greetd's configuration, and puts the previous configuration back on revert.
/// </summary>
/// <param name="configPath">greetd's configuration; default /etc/greetd/config.toml.</param>
/// <param name="backupPath">Where the configuration before the first change is kept; default beside it.</param>
/// <param name="passwdPath">The account database the kiosk account is looked up in; default /etc/passwd.</param>
/// <param name="log">Optional log for each step.</param>
public sealed class GreetdAutologinConfigurator(
    string? configPath = null,
    string? backupPath = null,
    string? passwdPath = null,
    RotatingFileLogger? log = null)
{
    /// <summary>greetd's configuration file on every distribution that ships it.</summary>
    public const string DefaultConfigPath = "/etc/greetd/config.toml";

    private const string Section = "[initial_session]";
    private readonly string _configPath = configPath ?? DefaultConfigPath;
    private readonly string _backupPath = backupPath ?? (configPath ?? DefaultConfigPath) + ".adaptive-solo-backup";
    private readonly string _passwdPath = passwdPath ?? "/etc/passwd";

    /// <summary>
    /// Writes [initial_session] with <paramref name="sessionCommand"/> run as
    /// <paramref name="username"/>, after backing the current file up (once).
    /// </summary>
    public async Task<DeviceSetupResult> ConfigureAsync(string username, string sessionCommand, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(username);
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionCommand);
        var steps = new List<DeviceSetupStepResult>();

        var accountExists = File.Exists(_passwdPath)
            && (await File.ReadAllLinesAsync(_passwdPath, ct).ConfigureAwait(false))
                .Any(line => line.StartsWith(username + ":", StringComparison.Ordinal));
        if (!accountExists)
            return Done(false, steps, new("kiosk-account", false, $"the account {username} does not exist on this machine."));
        steps.Add(new("kiosk-account", true, $"{username} exists."));

        if (!File.Exists(_configPath))
            return Done(false, steps, new("greetd-config", false, $"{_configPath} not found; is greetd installed?"));

        var current = await File.ReadAllLinesAsync(_configPath, ct).ConfigureAwait(false);
        if (!File.Exists(_backupPath))
        {
            File.Copy(_configPath, _backupPath);
            steps.Add(new("greetd-backup", true, $"previous configuration kept at {_backupPath}."));
        }

        var lines = WithoutSection(current).ToList();
        lines.Add(Section);
        lines.Add($"command = {Quote(sessionCommand)}");
        lines.Add($"user = {Quote(username)}");
        var temp = _configPath + ".tmp";
        await File.WriteAllLinesAsync(temp, lines, ct).ConfigureAwait(false);
        File.Move(temp, _configPath, overwrite: true);
        return Done(true, steps, new("greetd-config", true, $"{username} signs in automatically at boot."));
    }

    /// <summary>
    /// Puts the configuration from before the first <see cref="ConfigureAsync"/> back; succeeds
    /// when there is nothing to revert.
    /// </summary>
    public Task<DeviceSetupResult> RevertAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!File.Exists(_backupPath))
            return Task.FromResult(Done(true, [], new("greetd-revert", true, "no autologin was set up; nothing to revert.")));

        File.Copy(_backupPath, _configPath, overwrite: true);
        File.Delete(_backupPath);
        return Task.FromResult(Done(true, [], new("greetd-revert", true, $"{_configPath} restored.")));
    }

    private DeviceSetupResult Done(bool succeeded, List<DeviceSetupStepResult> steps, DeviceSetupStepResult last)
    {
        steps.Add(last);
        foreach (var step in steps) log?.Write("greetd", $"{step.Step}: {step.Message}");
        return new DeviceSetupResult(succeeded, steps);
    }

    /// <summary>The file's lines without an existing [initial_session] table.</summary>
    private static IEnumerable<string> WithoutSection(IEnumerable<string> lines)
    {
        var inSection = false;
        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith('['))
                inSection = trimmed == Section;
            if (!inSection) yield return line;
        }
    }

    /// <summary>A TOML basic string.</summary>
    private static string Quote(string value)
    {
        var builder = new StringBuilder("\"");
        foreach (var c in value)
            builder.Append(c is '"' or '\\' ? "\\" + c : c.ToString());
        return builder.Append('"').ToString();
    }
}
