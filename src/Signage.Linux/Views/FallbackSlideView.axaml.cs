using Avalonia.Controls;

namespace Signage.Linux.Views;

/// <summary>The slide shown when there is nothing usable to play, with the reason.</summary>
public partial class FallbackSlideView : UserControl
{
    /// <summary>Loads the view.</summary>
    public FallbackSlideView() => InitializeComponent();

    /// <summary>Shows <paramref name="reason"/>; blank reasons show an empty slide.</summary>
    public void Update(string reason)
    {
        ReasonText.Text = string.IsNullOrWhiteSpace(reason) ? string.Empty : reason;
    }
}
