using Signage.Player.App;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace Signage.Player.DeviceSetup;

public sealed record DeviceSetupResult(
    bool Succeeded,
    IReadOnlyList<DeviceSetupStepResult> Steps)
{
    /// <summary>
    /// Only Succeeded drives this text; per-step failures appear in Steps.
    /// </summary>
    public string Summary =>
        Succeeded
            ? "Dedicated device setup completed."
            : "Dedicated device setup completed with issues.";
}

public sealed record DeviceSetupStepResult(
    string Step,
    bool Succeeded,
    string Message);
