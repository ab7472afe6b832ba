/*
 * Checks the plans the device-setup builder produces: what an apply changes in each
 * dedicated-device mode (start at sign-in only, auto sign-in, kiosk) and how a revert built from
 * saved state undoes it. Only plan objects, their argument strings and their XML are inspected;
 * nothing is applied to the machine. Saved state goes through its JSON form before each revert is
 * built.
 */
using Signage.Player.DeviceSetup;
using Xunit;

namespace Signage.Tests;

/// <summary>The device-setup apply and revert plans for each mode.</summary>
public sealed class DeviceSetupTests
{
    /// <summary>
    /// The program path the plans must quote in the scheduled task and name in the assigned-access
    /// XML.
    /// </summary>
    private const string Exe = @"C:\Users\shop\AppData\Local\AdaptiveSolo\AdaptiveSolo.exe";

    /// <summary>
    /// Asks for the account to be created whenever an account name is given, with always-on power.
    /// </summary>
    private static DedicatedDevicePlan Plan(DedicatedDeviceMode mode, string? account) =>
        new(mode, account, CreateDedicatedAccount: account is not null, DevicePowerOptions.AlwaysOn, Exe, "AdaptiveSolo");

    [Fact]
    public void NoneModeOnlyCreatesAStartTaskForAnyUser()
    {
        // Start at sign-in alone must change no registry value, no power setting and no kiosk XML;
        // its logon task quotes the path inside the /TR value and carries no /RU, so no particular
        // account is named.
        var apply = DeviceSetupPlanBuilder.BuildApply(DedicatedDevicePlan.JustStartAtSignIn(Exe, "AdaptiveSolo"));

        Assert.Empty(apply.RegistryValues);
        Assert.Empty(apply.PowerCommands);
        Assert.Null(apply.AssignedAccessXml);
        Assert.Contains("/SC ONLOGON", apply.ScheduledTaskCreateArguments);
        Assert.Contains($"/TR \"\\\"{Exe}\\\"\"", apply.ScheduledTaskCreateArguments);
        Assert.DoesNotContain("/RU", apply.ScheduledTaskCreateArguments);
    }

    [Fact]
    public void AutoSignInSetsWinlogonPowerAndAUserTaskButNoKiosk()
    {
        // The account name is passed with spaces around it and must come out trimmed, both in
        // DefaultUserName and in the task's /RU.
        var apply = DeviceSetupPlanBuilder.BuildApply(Plan(DedicatedDeviceMode.AutoSignIn, " screen "));

        Assert.Contains(apply.RegistryValues, v => v.ValueName == "DefaultUserName" && v.Value == "screen" && v.ValueType == RegistryValueType.String);
        // At least one registry value must be marked as needing the account's SID, and console
        // lock on AC power must be among the power settings listed as touched.
        Assert.Contains(apply.RegistryValues, v => v.NeedsAccountSid);
        Assert.NotEmpty(apply.PowerCommands);
        Assert.Contains(PowerSetting.ConsoleLockAc, apply.PowerSettingsTouched);
        Assert.Null(apply.AssignedAccessXml);
        Assert.Contains("/RU \"screen\"", apply.ScheduledTaskCreateArguments);
    }

    [Fact]
    public void KioskModeAddsAssignedAccessForTheAccountAndProgram()
    {
        var apply = DeviceSetupPlanBuilder.BuildApply(Plan(DedicatedDeviceMode.Kiosk, "screen"));

        // The assigned-access XML is read in its 2017 config namespace; the account and the
        // program path must each appear exactly once.
        var xml = System.Xml.Linq.XDocument.Parse(apply.AssignedAccessXml!);
        System.Xml.Linq.XNamespace ns = "http://schemas.microsoft.com/AssignedAccess/2017/config";
        Assert.Equal("screen", xml.Descendants(ns + "Account").Single().Value);
        Assert.Equal(Exe, xml.Descendants(ns + "App").Single().Attribute("DesktopAppPath")!.Value);
        Assert.Contains("/RU \"screen\"", apply.ScheduledTaskCreateArguments);
    }

    [Fact]
    public void RevertRestoresEarliestValuesLastAndDeletesTheAccountOnlyWhenConfirmed()
    {
        // Two changes to the same value are recorded oldest first; the revert must replay them
        // newest first, so "0", the value before setup, is written last and stays.
        var first = new RegistryValueChange(RegistryRoot.LocalMachine, "Winlogon", "AutoAdminLogon", "0");
        var later = first with { Value = "1" };
        var state = new DeviceSetupState(DedicatedDeviceMode.Kiosk, "screen", AccountCreatedByUs: true, "AdaptiveSolo",
            AssignedAccessApplied: true, 1, AutoLogonSecretStored: true, [first, later],
            [new PowerSettingValue(PowerSetting.StandbyTimeoutAc, 30)], DateTimeOffset.UnixEpoch);
        // Building the reverts from the JSON round-trip also checks that the recorded changes come
        // back equal.
        var json = DeviceSetupState.FromJson(state.ToJson())!;

        // The same state is reverted twice: the account is deleted only when deletion is
        // confirmed, while the auto-logon secret, assigned access and start task are removed
        // either way.
        var kept = DeviceSetupPlanBuilder.BuildRevert(json, deleteAccountConfirmed: false);
        var deleted = DeviceSetupPlanBuilder.BuildRevert(json, deleteAccountConfirmed: true);

        Assert.Equal([later, first], kept.RegistryValues);
        Assert.True(kept.ClearAutoLogonSecret);
        Assert.True(kept.RemoveAssignedAccess);
        Assert.Equal("/Delete /F /TN \"AdaptiveSolo\"", kept.ScheduledTaskDeleteArguments);
        Assert.Null(kept.DeleteAccountName);
        Assert.Equal("screen", deleted.DeleteAccountName);
    }

    [Fact]
    public void RevertOfNoneModeStateHasNoAccountAndNoTaskWhenNoneWasRecorded()
    {
        // A none-mode state with no account, no task name and no recorded changes must give a
        // revert with nothing to delete or restore, even with deletion confirmed.
        var state = new DeviceSetupState(DedicatedDeviceMode.None, null, false, null, false, 0, false, [], [], DateTimeOffset.UnixEpoch);

        var revert = DeviceSetupPlanBuilder.BuildRevert(DeviceSetupState.FromJson(state.ToJson())!, deleteAccountConfirmed: true);

        Assert.Null(revert.ScheduledTaskDeleteArguments);
        Assert.Null(revert.DeleteAccountName);
        Assert.Empty(revert.RegistryValues);
    }
}
