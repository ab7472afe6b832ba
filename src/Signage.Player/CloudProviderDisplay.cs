using Signage.Core.Models;

namespace Signage.Player;

/// <summary>
/// Maps a cloud provider to its user-facing display name. Kept here rather than
/// on the enum so the Core enum carries no presentation concerns.
/// </summary>
public static class CloudProviderDisplay
{
    /// <summary>The short name of a connected source.</summary>
    public static string For(CloudProviderKind kind) => kind switch
    {
        CloudProviderKind.GoogleDrive => "Google Drive",
        CloudProviderKind.PCloud => "pCloud",
        CloudProviderKind.LocalFolder => "Folder on this PC",
        _ => "Cloud folder",
    };
}
