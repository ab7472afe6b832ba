/*
 * Reports which kiosk modes the host qualifies for and the Windows edition name.
 */
namespace Signage.Core.Contracts;

public sealed record KioskCapabilities(
    bool ShellLauncherEligible,
    bool AssignedAccessEligible,
    string WindowsEditionName);
