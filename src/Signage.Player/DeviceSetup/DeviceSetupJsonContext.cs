using System.Text.Json.Serialization;
using Signage.Player.DeviceSetup;

namespace Signage.Player.DeviceSetup;

[JsonSourceGenerationOptions(
    WriteIndented = true,
    UseStringEnumConverter = true)]
[JsonSerializable(typeof(DedicatedDevicePlan))]
[JsonSerializable(typeof(DeviceSetupState))]
[JsonSerializable(typeof(DeviceSetupResult))]
internal sealed partial class DeviceSetupJsonContext : JsonSerializerContext
{
}
