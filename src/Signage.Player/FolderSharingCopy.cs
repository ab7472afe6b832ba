using Signage.Core.Models;

namespace Signage.Player;

/// <summary>
/// Owner-visible sentences for a cloud folder that is online but shared as something no
/// unattended display account can read. These are player screens, so they keep the plain
/// owner voice: name the real state and the exact fix, nothing breathless.
/// </summary>
public static class FolderSharingCopy
{
    /// <summary>The exact fix. Shown verbatim on the wizard and on the slide area.</summary>
    public const string ShareInstructions =
        "Open it in Google Drive, choose Share, and set it to Anyone with the link.";

    /// <summary>What an idle screen puts up when its folder needs the sharing fix.</summary>
    public const string SlideMessage =
        "This screen cannot reach your photo folder right now. " + ShareInstructions;

    /// <summary>
    /// The wizard's check-result sentence for a folder that exists but is not readable
    /// signed out. Phrased as a fact with the next step, so a busy group owner sees it
    /// once and acts.
    /// </summary>
    public static string WizardMessage(string providerName)
        => providerName + ": this folder is not shared correctly. " + ShareInstructions;
}
