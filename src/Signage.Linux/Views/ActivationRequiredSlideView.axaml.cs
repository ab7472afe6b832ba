/*
 * Shows an activation-required slide: the constructor finds the headline and hint text blocks
 * once, and Update rewrites the headline from the remaining trial time, doing nothing if the
 * headline block was not found.
 */
using System;
using Avalonia.Controls;
using Avalonia.Media;

namespace Signage.Linux.Views;

public partial class ActivationRequiredSlideView : UserControl
{
    private readonly TextBlock? _headlineText;

    public ActivationRequiredSlideView()
    {
        InitializeComponent();
        _headlineText = this.FindControl<TextBlock>("HeadlineText");
        var maintenanceHint = this.FindControl<TextBlock>("MaintenanceHintText");
        if (maintenanceHint is not null)
            maintenanceHint.Text = "Press Ctrl+Alt+S for maintenance";
    }

    public void Update(TimeSpan trialRemaining)
    {
        if (_headlineText is null) return;

        if (trialRemaining <= TimeSpan.Zero)
        {
            _headlineText.Text = "Trial ended";
        }
        else
        {
            // The cast truncates toward zero, so 90 minutes left shows "1 h left" and 30 minutes
            // shows "0 h left".
            var hours = (int)trialRemaining.TotalHours;
            _headlineText.Text = $"Activation required - {hours} h left";
        }
    }
}
