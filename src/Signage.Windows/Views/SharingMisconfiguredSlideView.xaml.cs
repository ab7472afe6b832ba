/*
 * Shows a fixed message, set once at construction, saying the photo folder can't be reached and
 * how to share it.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;

namespace Signage.Windows.Views;

public partial class SharingMisconfiguredSlideView : UserControl
{
    public SharingMisconfiguredSlideView()
    {
        InitializeComponent();
        MessageText.Text = "This screen cannot reach your photo folder right now. " +
            "Open it in Google Drive, choose Share, and set it to Anyone with the link.";
    }
}
