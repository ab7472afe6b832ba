using Signage.Player.App;
using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace Signage.Player.DeviceSetup;

public sealed record RegistryValueChange(
	RegistryRoot Root,
	string SubKey,
	string ValueName,
	string? Value,
	RegistryValueType ValueType)
{
	/// <summary>
	/// A null Value marks a deletion instead of a write.
	/// </summary>
	[JsonIgnore]
	public bool IsDelete => Value is null;

	/// <summary>
	/// Users-root entries also require an account SID.
	/// </summary>
	[JsonIgnore]
	public bool NeedsAccountSid => Root == RegistryRoot.Users;

	[JsonIgnore]
	public string Path => $@"{Root}\{SubKey}\{ValueName}";
}

/// <summary>
/// Saved by name; renaming breaks existing state files.
/// </summary>
public enum RegistryRoot
{
	LocalMachine,
	Users
}
