/*
 * Records device setup as a list of per-step outcomes with an overall flag, renders them as text
 * lines, and round-trips them through JSON using DeviceSetupJsonContext.
 */
using System.Text.Json;

namespace Signage.Player.DeviceSetup;

/// <summary>The outcome of one setup step.</summary>
public sealed record DeviceSetupStepResult(string Step, bool Succeeded, string Message);

/// <summary>Everything device setup did to the box.</summary>
public sealed record DeviceSetupResult(bool Succeeded, IReadOnlyList<DeviceSetupStepResult> Steps)
{
    /// <summary>
    /// Builds an unsuccessful result with a single failed step carrying the given name and message.
    /// </summary>
    public static DeviceSetupResult Failed(string step, string message) =>
        new(false, [new DeviceSetupStepResult(step, false, message)]);

    /// <summary>One line per step.</summary>
    public string Summary =>
        string.Join(Environment.NewLine, Steps.Select(s => $"{(s.Succeeded ? "ok   " : "fail ")}{s.Step}: {s.Message}"));

    public string ToJson() => JsonSerializer.Serialize(this, DeviceSetupJsonContext.Default.DeviceSetupResult);

    /// <summary>
    /// Empty or whitespace-only text returns null without calling the serializer; any other text is
    /// passed to it, and malformed JSON makes it throw.
    /// </summary>
    public static DeviceSetupResult? FromJson(string json) => string.IsNullOrWhiteSpace(json)
        ? null : JsonSerializer.Deserialize(json, DeviceSetupJsonContext.Default.DeviceSetupResult);
}
