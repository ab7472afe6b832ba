using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace Signage.Windows;

/// <summary>
/// The first-run consent screen: one plain statement, two links that open in the
/// default browser, and two buttons - Agree and Decline. There is deliberately no
/// third option (no "snooze", no "ask me later").
/// </summary>
public partial class TermsWindow : Window
{
    /// <summary>
    /// Every visible string is set here rather than in XAML, so the markup only carries layout and
    /// names.
    /// </summary>
    public TermsWindow()
    {
        InitializeComponent();

        Title = "Adaptive Solo terms of use";
        HeadingText.Text = "Terms of use";
        BodyText.Text = "Before Adaptive Solo starts, please read our Terms of Service and " +
                        "Privacy Policy. Choosing I agree means you accept both. You're " +
                        "responsible for the pictures you show on this screen.";
        TermsLinkText.Text = "Read the Terms of Service";
        PrivacyLinkText.Text = "Read the Privacy Policy";
        DeclineNoteText.Text = "If you choose Decline, Adaptive Solo closes and nothing " +
                               "is set up. You can open it again any time.";
        AgreeButton.Content = "I agree";
        DeclineButton.Content = "Decline";

        // The tooltip shows the real address on hover; keep it matching the URL passed to
        // OpenInBrowser below.
        TermsLink.ToolTip = "https://vendor.example/terms";
        PrivacyLink.ToolTip = "https://vendor.example/privacy";

        // Focus starts on the Terms link, not on a button, so a stray Enter press does not accept
        // or decline before anything is read.
        Loaded += (_, _) => TermsLink.Focus();
    }

    private void OnTermsClick(object sender, RoutedEventArgs e) => OpenInBrowser("https://vendor.example/terms");

    private void OnPrivacyClick(object sender, RoutedEventArgs e) => OpenInBrowser("https://vendor.example/privacy");

    /// <summary>
    /// Setting DialogResult closes the window; the caller reads true as consent.
    /// </summary>
    private void OnAgreeClick(object sender, RoutedEventArgs e) => DialogResult = true;

    /// <summary>
    /// Decline is also the cancel button, so Escape and closing the window both lead here or to a
    /// null result, never to true.
    /// </summary>
    private void OnDeclineClick(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// Called by the owner after a failed save; the window stays open so the user can try again.
    /// </summary>
    public void ShowSaveError()
    {
        ErrorText.Text = "Adaptive Solo couldn't save your answer to its data folder, so " +
                         "it will ask again next time. Check that this user can write " +
                         "to that folder.";
        ErrorText.Visibility = Visibility.Visible;
    }

    private void OpenInBrowser(string url)
    {
        try
        {
            // UseShellExecute is the only supported way to hand a plain URL to the
            // default browser on Windows.
            using Process? process = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // The URL is printed in full so the page can still be reached by typing it into a
            // browser by hand.
            ErrorText.Text = $"Couldn't open a web browser. You can read this page at {url}";
            ErrorText.Visibility = Visibility.Visible;
        }
    }
}
