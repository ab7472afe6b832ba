/*
 * Fills the activation-required slide: a fixed maintenance hint at construction, and a headline
 * that Update sets from the remaining trial time.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using Signage.Player;

namespace Signage.Windows.Views;

public partial class ActivationRequiredSlideView : UserControl
{
    public ActivationRequiredSlideView()
    {
        InitializeComponent();
        MaintenanceHintText.Text = "Press Ctrl+Alt+S for maintenance";
    }

    public void Update(TimeSpan trialRemaining)
    {
        // Zero or negative time means the trial has run out.
        if (trialRemaining <= TimeSpan.Zero)
        {
            HeadlineText.Text = "Trial ended";
            return;
        }
        // The cast truncates, so 2.9 hours shows as "2 h left".
        HeadlineText.Text = $"Activation required - {(int)trialRemaining.TotalHours:0} h left";
    }
}
