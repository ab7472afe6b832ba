/*
 * Turns a folder check result into one owner-facing sentence: an image count when the check
 * finished, the sharing-fix wording when the folder needs resharing, otherwise a retry prompt.
 */
using Signage.Core.Models;

namespace Signage.Player;

/// <summary>
/// One plain-English sentence for a folder check the owner just ran.
/// </summary>
public static class FolderCheckStatusText
{
    public static string ForSnapshot(string providerName, CloudFolderSnapshot snapshot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(providerName);
        ArgumentNullException.ThrowIfNull(snapshot);

        if (snapshot.IsComplete)
        {
            return $"{providerName}: {snapshot.Items.Count} image(s) found.";
        }

        // An incomplete check splits two ways: a sharing problem reuses the wizard's exact fix
        // text, and anything else is shown as a retry prompt.
        return snapshot.RequiresSharingFix
            ? FolderSharingCopy.WizardMessage(providerName)
            : providerName + ": the folder could not be checked right now. Try again in a minute.";
    }
}
