using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace Signage.Linux;

/// <summary>
/// The Avalonia application: theme, shared resources and style classes (App.axaml), and the
/// first window, which <see cref="Program"/> chooses through <see cref="MainWindowFactory"/>.
/// </summary>
public partial class App : Application
{
    /// <summary>Builds the first window (terms, setup or player); null shows no window.</summary>
    public static Func<Window>? MainWindowFactory { get; set; }

    /// <inheritdoc />
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    /// <summary>Makes the factory's window the desktop lifetime's main window.</summary>
    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop && MainWindowFactory is not null)
        {
            desktop.MainWindow = MainWindowFactory();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
