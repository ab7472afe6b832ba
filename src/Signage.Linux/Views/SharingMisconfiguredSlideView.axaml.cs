using Avalonia.Controls;

namespace Signage.Linux.Views;

/// <summary>
/// The slide shown while the photo folder is not shared for signed-out reading; the text is
/// FolderSharingCopy.SlideMessage and does not say which folder failed.
/// </summary>
public partial class SharingMisconfiguredSlideView : UserControl
{
    /// <summary>Loads the view.</summary>
    public SharingMisconfiguredSlideView() => InitializeComponent();
}
