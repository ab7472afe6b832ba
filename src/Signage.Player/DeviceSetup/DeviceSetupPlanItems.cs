using Signage.Core.Contracts;
using System.Text.Json.Serialization;

namespace Signage.Player.DeviceSetup;

/// <summary>A registry value device setup sets, or deletes when <see cref="Value"/> is null.</summary>
public sealed record RegistryValueChange(
    RegistryRoot Root,
    string SubKey,
    string ValueName,
    string? Value,
    RegistryValueType ValueType = RegistryValueType.String)
{
    /// <summary>
    /// Stands for the dedicated account's SID where it appears in
    /// <see cref="SubKey"/>; replaced by <see cref="WithAccountSid"/>.
    /// </summary>
    public const string AccountSidToken = "{accountSid}";

    /// <summary>Whether this change removes the value rather than setting it.</summary>
    [JsonIgnore]
    public bool IsDelete => Value == null;

    /// <summary>Whether this change only applies once the account's SID is known.</summary>
    [JsonIgnore]
    public bool NeedsAccountSid => SubKey.Contains(AccountSidToken, StringComparison.Ordinal);

    /// <summary>This change aimed at <paramref name="accountSid"/>.</summary>
    public RegistryValueChange WithAccountSid(string accountSid)
    {
        // A blank SID throws rather than erasing the token and leaving a key path with an empty
        // segment.
        ArgumentException.ThrowIfNullOrWhiteSpace(accountSid);
        // Replaces every occurrence of the token, matched case-sensitively. The result is a new
        // record; this one keeps the token and can be reused for another account.
        return this with { SubKey = SubKey.Replace(AccountSidToken, accountSid, StringComparison.Ordinal) };
    }

    /// <summary>Root, key and value name in one text, for logs.</summary>
    [JsonIgnore]
    public string Path => $"{Root}\\{SubKey}\\{ValueName}";
}

/// <summary>A power setting and the value to give it.</summary>
public sealed record PowerSettingValue(PowerSetting Setting, uint Value);

/// <summary>A program the device setup needs to run: an executable and its arguments.</summary>
public sealed record PowerCommand(
    string FileName,
    IReadOnlyList<string> Arguments)
{
    /// <summary>Short text for logs: the executable and its arguments.</summary>
    [JsonIgnore]
    public string Display => FileName + " " + string.Join(' ', Arguments);
}
