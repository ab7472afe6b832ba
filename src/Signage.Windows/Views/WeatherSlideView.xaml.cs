using System.Windows.Controls;

namespace Signage.Windows.Views;

/// <summary>
/// The seven-day weather slide control. Orientation is reapplied whenever the control's size
/// changes.
/// </summary>
public partial class WeatherSlideView : UserControl
{
    public WeatherSlideView()
    {
        InitializeComponent();
        // Layout is reapplied from the new size, while rows stay as built.
        SizeChanged += (_, _) => ApplyOrientation();
    }
}
