namespace Signage.Core.Models;

/// <summary>
/// The content sources a customer can choose. <c>LocalFolder</c> is a device-local directory a customer
/// points us at and bypasses every cloud API.
/// </summary>
public enum CloudProviderKind
{
    GoogleDrive,
    /// <summary>
    /// Bypasses every cloud API, so the cloud folder-sharing options do not apply to it.
    /// </summary>
    LocalFolder,
    PCloud,
}

/// <summary>How a locked Google Drive folder is to be exposed.</summary>
public enum FolderAccessDescription
{
    /// <summary>
    /// The only exposure mode currently defined.
    /// </summary>
    AnyoneWithLink,
}
