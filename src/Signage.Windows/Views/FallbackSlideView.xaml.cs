/*
 * Shows the fallback slide, where Update puts the given reason text on screen.
 */
using System.Windows.Controls;

namespace Signage.Windows.Views;

public partial class FallbackSlideView : UserControl
{
    public FallbackSlideView()
    {
        InitializeComponent();
    }

    public void Update(string reason)
    {
        // A null, empty or whitespace-only reason clears the text.
        ReasonText.Text = string.IsNullOrWhiteSpace(reason)
            ? string.Empty
            : reason;
    }
}
