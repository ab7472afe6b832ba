using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;

namespace Signage.Linux;

public sealed class TermsWindow : Window
{
    private readonly TextBlock _error;
    /// <summary>
    /// Set on the first answer, so Answered fires at most once for the window's lifetime.
    /// </summary>
    private bool _answered;
    public event EventHandler<bool>? Answered;

    public TermsWindow()
    {
        Title = "Adaptive Solo terms of use";
        Width = 640;
        MinWidth = 420;
        // The width stays fixed at 640 while the height follows the content.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var agree = new Button { Classes = { "PrimaryButton" }, Content = "I agree", MinWidth = 120 };
        var decline = new Button { Classes = { "SoloButton" }, Content = "Decline", MinWidth = 120 };
        var termsLink = LinkButton("Read the Terms of Service", "https://vendor.example/terms");
        var privacyLink = LinkButton("Read the Privacy Policy", "https://vendor.example/privacy");
        _error = new TextBlock { Classes = { "BodyText" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap, IsVisible = false };
        var content = new StackPanel
        {
            Margin = new Avalonia.Thickness(36, 28, 36, 24),
            Children =
            {
                new TextBlock { Classes={"SectionHeading"}, Text="Adaptive Solo" },
                new TextBlock { Classes={"DisplayHeading"}, Text="Terms of use", FontSize=30, Margin=new Avalonia.Thickness(0,8,0,16) },
                new TextBlock { Classes={"BodyText"}, Text="Before Adaptive Solo starts, please read our Terms of Service and Privacy Policy. Choosing I agree means you accept both. You're responsible for the pictures you show on this screen.", TextWrapping=Avalonia.Media.TextWrapping.Wrap }
                ,termsLink
                ,new TextBlock { Classes={"BodyText"}, Text="https://vendor.example/terms" }
                ,privacyLink
                ,new TextBlock { Classes={"BodyText"}, Text="https://vendor.example/privacy" }
                ,new TextBlock { Classes={"BodyText"}, Text="If you choose Decline, Adaptive Solo closes and nothing is set up. You can open it again any time.", TextWrapping=Avalonia.Media.TextWrapping.Wrap, Margin=new Avalonia.Thickness(0,18,0,0) },_error,
                new WrapPanel { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Margin=new Avalonia.Thickness(0,22,0,0), Children={decline,agree} }
            }
        };
        // The ScrollViewer keeps the buttons reachable when the content is taller than the screen.
        Content = new ScrollViewer { Content = content };
        agree.Click += (_, _) => Answer(true);
        decline.Click += (_, _) => Answer(false);
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Answer(false); };
        // After an agree this call finds _answered already set and does nothing, so a close never
        // overrides true with false.
        Closed += (_, _) => Answer(false);
        Opened += (_, _) => termsLink.Focus();
    }
    private void Answer(bool agreed)
    {
        if (_answered) return;
        // The flag is set before Close, because Close raises Closed, which calls back into Answer.
        _answered = true;
        Answered?.Invoke(this, agreed);
        Close();
    }
    private Button LinkButton(string label, string url)
    {
        var button = new Button { Classes = { "SoloButton" }, Content = label, Margin = new Avalonia.Thickness(0, 16, 0, 4) };
        button.Click += (_, _) =>
        {
            try
            {
                // The address goes through ArgumentList as one argument rather than through a
                // shell.
                var info = new System.Diagnostics.ProcessStartInfo("xdg-open") { UseShellExecute = false };
                info.ArgumentList.Add(url);
                // Start can return null. Dispose only releases the handle and does not wait for
                // the browser.
                System.Diagnostics.Process.Start(info)?.Dispose();
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            {
                // The address stays visible as plain text under each button, so it can still be
                // typed in by hand.
                _error.Text = "Couldn't open a web browser on this screen. The address is shown below the button.";
                _error.IsVisible = true;
            }
        };
        return button;
    }
}
