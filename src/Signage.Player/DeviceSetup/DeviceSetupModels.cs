using System.Text.Json;
using System.Text.Json.Serialization;
using Signage.Core.Contracts;

namespace Signage.Player.DeviceSetup;

/// <summary>
/// Everything the device setup helper needs to know to do its job, serialized
/// to JSON and passed to the helper as a single file path. JSON rather than
/// more arguments: this also acts as the record of what was configured.
/// </summary>
/// <remarks>
/// <b>Secrets never appear in a plan.</b> A plan holds no password, so it can
/// be kept and read later as a record.
/// </remarks>
public sealed record DedicatedDevicePlan
{
    /// <summary>What <see cref="ToJson"/> writes and the helper expects.</summary>
    public const int CurrentVersion = 1;

    /// <summary>Windows' limit on local account names.</summary>
    public const int MaxAccountNameLength = 20;

    /// <summary>
    /// Ending of the file a setup process writes its result JSON to. It is
    /// simply the plan's path plus this suffix, so a process given a plan path
    /// knows where to report without needing another switch.
    /// </summary>
    public const string ResultFileSuffix = ".result.json";

    /// <summary>
    /// The parameter names match the property names, which lets System.Text.Json bind JSON to this
    /// constructor.
    /// </summary>
    public DedicatedDevicePlan(
        DedicatedDeviceMode Mode,
        string? AccountName,
        bool CreateDedicatedAccount,
        DevicePowerOptions Power,
        string ExecutablePath,
        string TaskName)
    {
        this.Mode = Mode;
        this.AccountName = AccountName;
        this.CreateDedicatedAccount = CreateDedicatedAccount;
        this.Power = Power;
        this.ExecutablePath = ExecutablePath;
        this.TaskName = TaskName;
        // Version has no constructor parameter, so every plan built in code starts at
        // CurrentVersion.
        Version = CurrentVersion;
    }

    public DedicatedDeviceMode Mode { get; init; }

    /// <summary>
    /// The Windows account the screen runs as. Null only for
    /// <see cref="DedicatedDeviceMode.None"/>, which touches no account.
    /// </summary>
    public string? AccountName { get; init; }

    /// <summary>
    /// True when <see cref="AccountName"/> is being created by this install
    /// rather than pointing at an existing account.
    /// </summary>
    public bool CreateDedicatedAccount { get; init; }

    public DevicePowerOptions Power { get; init; }

    /// <summary>The file the scheduled task launches.</summary>
    public string ExecutablePath { get; init; }

    /// <summary>The scheduled task's name.</summary>
    public string TaskName { get; init; }

    /// <summary>Plan format version; <see cref="CurrentVersion"/> when built.</summary>
    public int Version { get; init; }

    /// <summary>
    /// Where the helper writes its result, normally from
    /// <see cref="ResultPathFor"/>. Checked with
    /// <see cref="IsResultPathAcceptable"/> before use, so a hand-edited plan
    /// cannot aim the result file elsewhere.
    /// </summary>
    public string? ResultPath { get; init; }

    /// <summary>
    /// True when the plan creates a new dedicated account, which needs a
    /// password.
    /// </summary>
    [JsonIgnore]
    public bool RequiresAccountPassword => Mode != DedicatedDeviceMode.None && CreateDedicatedAccount;

    /// <summary>
    /// Whether the account's password should be asked for: true for every
    /// mode that uses a dedicated account.
    /// </summary>
    [JsonIgnore]
    public bool NeedsAccountPasswordPrompt => Mode != DedicatedDeviceMode.None;

    /// <summary>
    /// The result file a process uses for the plan at
    /// <paramref name="planPath"/>, so the naming has one definition.
    /// </summary>
    public static string ResultPathFor(string planPath)
    {
        // Throws for a null or blank path, so a result file is never named from the suffix alone.
        // For example, "C:\Setup\plan.json" gives "C:\Setup\plan.json.result.json".
        ArgumentException.ThrowIfNullOrWhiteSpace(planPath);
        return planPath + ResultFileSuffix;
    }

    /// <summary>
    /// Whether <paramref name="resultPath"/> is exactly the result file a plan
    /// at <paramref name="planPath"/> would get.
    /// </summary>
    public static bool IsResultPathAcceptable(string planPath, string resultPath)
    {
        // Paths are compared as text, ignoring case, with no normalising.
        // "C:\SETUP\plan.json.result.json" matches "C:\Setup\plan.json", but a relative or
        // differently spelled path to the same file does not.
        return !string.IsNullOrWhiteSpace(planPath)
            && !string.IsNullOrWhiteSpace(resultPath)
            && string.Equals(resultPath, planPath + ResultFileSuffix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The plan used when nobody has chosen otherwise: run the player when
    /// Windows signs in and touch no account.
    /// </summary>
    public static DedicatedDevicePlan JustStartAtSignIn(string executablePath, string taskName)
    {
        // Validate on this plan checks only the executable path and task name.
        return new DedicatedDevicePlan(
            DedicatedDeviceMode.None,
            AccountName: null,
            CreateDedicatedAccount: false,
            DevicePowerOptions.AlwaysOn,
            executablePath,
            taskName);
    }

    /// <summary>
    /// Whether this plan can be carried out on the PC described by
    /// <paramref name="capabilities"/>.
    /// </summary>
    public DedicatedDeviceValidation Validate(KioskCapabilities capabilities)
    {
        // Capabilities are required even for None mode, which never reads them.
        ArgumentNullException.ThrowIfNull(capabilities);

        var errors = new List<string>();
        var notes = new List<string>();

        if (string.IsNullOrWhiteSpace(ExecutablePath))
        {
            errors.Add("The player program path is unknown, so nothing can be set up to start on its own.");
        }
        if (string.IsNullOrWhiteSpace(TaskName))
        {
            errors.Add("The scheduled task needs a name.");
        }

        // Returning here lets a null AccountName pass, but only in None mode. Path and task name
        // errors found above are still reported.
        if (Mode == DedicatedDeviceMode.None)
        {
            // Nothing account-shaped to check: no account is touched.
            return new DedicatedDeviceValidation(errors, notes);
        }

        // ValidateAccountName returns a single message for a missing name, so a blank name adds
        // just one error here.
        errors.AddRange(ValidateAccountName(AccountName));

        if (Mode == DedicatedDeviceMode.Kiosk)
        {
            if (!capabilities.AssignedAccessEligible)
            {
                errors.Add(
                    $"{capabilities.WindowsEditionName} does not include Assigned Access, so kiosk mode cannot " +
                    "be set up on this PC. Choose automatic sign-in instead: the player still comes back full " +
                    "screen after a reboot.");
            }
            else if (capabilities.ShellLauncherEligible)
            {
                notes.Add(
                    $"{capabilities.WindowsEditionName} also supports Shell Launcher, which replaces the whole " +
                    "Windows shell. Adaptive Solo does not set that up; Assigned Access is the supported route here.");
            }
        }

        return new DedicatedDeviceValidation(errors, notes);
    }

    // The characters Windows itself refuses in a local account name.
    private static readonly char[] ForbiddenAccountNameCharacters = ['"', '/', '\\', '[', ']', ':', ';', '|', '=', ',', '+', '*', '?', '<', '>', '@'];

    // Names Windows will not hand out as a local account, whatever the length
    // or characters of the name are.
    private static readonly string[] ReservedAccountNames =
    [
        "administrator",
        "guest",
        "system",
        "defaultaccount",
        "wdagutilityaccount",
        "localsystem",
        "networkservice",
        "localservice",
    ];

    /// <summary>
    /// Why a proposed Windows account name cannot be used, one message per
    /// problem; empty when the name is acceptable.
    /// </summary>
    public static IReadOnlyList<string> ValidateAccountName(string? name)
    {
        // Blank and all-whitespace names stop here with one message. A name of only periods goes
        // on to the checks below.
        if (string.IsNullOrWhiteSpace(name))
        {
            return ["Enter a name for the Windows account the screen will use."];
        }

        var errors = new List<string>();
        // These checks are independent, so one name can collect several messages. For example, "
        // a." fails both the space rule and the period rule. Length counts UTF-16 units.
        if (name.Length > MaxAccountNameLength)
        {
            errors.Add($"A Windows account name can be at most {MaxAccountNameLength} characters.");
        }
        // Trim removes any whitespace, not only spaces, so a leading tab is reported here as well
        // as by the control-character check.
        if (name.Length != name.Trim().Length)
        {
            errors.Add("A Windows account name cannot start or end with a space.");
        }
        if (name.IndexOfAny(ForbiddenAccountNameCharacters) >= 0)
        {
            errors.Add("A Windows account name cannot contain any of \" / \\ [ ] : ; | = , + * ? < > @");
        }
        if (name.Any(char.IsControl))
        {
            errors.Add("A Windows account name cannot contain control characters.");
        }
        if (name.EndsWith('.'))
        {
            errors.Add("A Windows account name cannot end with a period.");
        }
        // "..." gets both this message and the ending-period one.
        if (name.All(c => c is '.' or ' '))
        {
            errors.Add("A Windows account name needs at least one letter or number.");
        }
        // Trimming and lowercasing first makes this case-insensitive. "Guest " is caught here and
        // also by the space rule.
        if (ReservedAccountNames.Contains(name.Trim().ToLowerInvariant(), StringComparer.Ordinal))
        {
            errors.Add($"\"{name.Trim()}\" is a name Windows reserves. Pick another one.");
        }

        return errors;
    }

    /// <summary>
    /// Properties marked JsonIgnore, such as the password flags, are not written.
    /// </summary>
    public string ToJson()
    {
        // The plan is written and read through a source-generated context.
        return JsonSerializer.Serialize(this, DeviceSetupJsonContext.Default.DedicatedDevicePlan);
    }

    /// <summary>The plan a previous process wrote with <see cref="ToJson"/>, or null for empty text.</summary>
    public static DedicatedDevicePlan? FromJson(string json)
    {
        // Only blank text gives null here. Malformed JSON still throws, and the JSON literal null
        // also deserializes to null.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        return JsonSerializer.Deserialize(json, DeviceSetupJsonContext.Default.DedicatedDevicePlan);
    }

    public override string ToString()
    {
        // Lists the constructor values plus Version; ResultPath is left out.
        return
            $"DedicatedDevicePlan {{ Version = {Version}, Mode = {Mode}, AccountName = {AccountName ?? "(none)"}, " +
            $"CreateDedicatedAccount = {CreateDedicatedAccount}, Power = {Power}, ExecutablePath = {ExecutablePath}, " +
            $"TaskName = {TaskName} }}";
    }

    /// <summary>
    /// The out parameters follow the constructor's order; Version and ResultPath are not included.
    /// </summary>
    public void Deconstruct(
        out DedicatedDeviceMode Mode,
        out string? AccountName,
        out bool CreateDedicatedAccount,
        out DevicePowerOptions Power,
        out string ExecutablePath,
        out string TaskName)
    {
        Mode = this.Mode;
        AccountName = this.AccountName;
        CreateDedicatedAccount = this.CreateDedicatedAccount;
        Power = this.Power;
        ExecutablePath = this.ExecutablePath;
        TaskName = this.TaskName;
    }
}

/// <summary>
/// Verdict on a plan against one PC, with the reasons worth showing.
/// <see cref="Errors"/> each make <see cref="IsValid"/> false;
/// <see cref="Notes"/> are choices or facts for the person reading the log,
/// and do not stop anything.
/// </summary>
public sealed record DedicatedDeviceValidation(
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> Notes)
{
    /// <summary>True when nothing stands in the way of carrying the plan out.</summary>
    public bool IsValid => Errors.Count == 0;
}

/// <summary>
/// Command-line switches of the device setup helper, shared so the two sides
/// of the contract cannot drift apart.
/// </summary>
public static class DeviceHelperSwitches
{
    /// <summary>
    /// IndexOf matches switches ignoring case, so "--QUIET" counts as Quiet.
    /// </summary>
    public const string Configure = "--configure-device";
    public const string Unconfigure = "--unconfigure-device";
    public const string DeleteAccount = "--delete-account";
    public const string Quiet = "--quiet";

    /// <summary>Position of <paramref name="value"/> in <paramref name="args"/>, ignoring case; -1 when absent.</summary>
    public static int IndexOf(IReadOnlyList<string> args, string value)
    {
        ArgumentNullException.ThrowIfNull(args);
        // Returns the first occurrence, so a repeated switch takes its value from the first one.
        for (var i = 0; i < args.Count; i++)
        {
            if (string.Equals(args[i], value, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }

    public static bool Has(IReadOnlyList<string> args, string value) => IndexOf(args, value) >= 0;

    /// <summary>
    /// The argument at <paramref name="index"/> (the one following a switch),
    /// unless that is absent, the first argument, or another switch.
    /// </summary>
    public static string? ValueAt(IReadOnlyList<string> args, int index)
    {
        ArgumentNullException.ThrowIfNull(args);
        // Rejecting index 0 covers the usual call ValueAt(args, IndexOf(args, s) + 1). When the
        // switch is absent that index is 0 and gives null; with ["--configure-device",
        // "plan.json"] it is 1 and gives "plan.json". Any value starting "--" is treated as a
        // switch.
        return index > 0 && index < args.Count && !args[index].StartsWith("--", StringComparison.Ordinal)
            ? args[index]
            : null;
    }
}
