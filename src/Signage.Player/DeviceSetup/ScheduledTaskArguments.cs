namespace Signage.Player.DeviceSetup;

/// <summary>
/// schtasks.exe argument strings for the task that starts the player when Windows signs in.
/// </summary>
public static class ScheduledTaskArguments
{
    /// <summary>Creates (or replaces) a task that runs the player at any user's sign-in.</summary>
    public static string BuildCreate(string taskName, string executablePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(taskName);
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        return $"/Create /F /TN {Quote(taskName)} /TR {Quote(Quote(executablePath))} /SC ONLOGON /RL LIMITED";
    }

    /// <summary>Creates (or replaces) a task that runs the player when <paramref name="accountName"/> signs in.</summary>
    public static string BuildCreateForUser(string taskName, string executablePath, string accountName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountName);
        return BuildCreate(taskName, executablePath) + $" /RU {Quote(accountName)} /IT";
    }

    /// <summary>Deletes the task; null when no task was recorded.</summary>
    public static string? BuildDelete(string? taskName) =>
        string.IsNullOrWhiteSpace(taskName) ? null : $"/Delete /F /TN {Quote(taskName)}";

    // Wraps a value in quotes, escaping inner quotes the way the Windows command line reads them.
    private static string Quote(string value) => "\"" + value.Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
}
