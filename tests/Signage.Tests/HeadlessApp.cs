using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Signage.Tests.HeadlessApp))]

namespace Signage.Tests;

/// <summary>The Linux program's App (its theme, resources and style classes) on Avalonia's headless platform.</summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Signage.Linux.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>Finds and works a headless window's named controls, and lets its awaited work run.</summary>
public static class HeadlessUi
{
    public static T Get<T>(Window window, string name) where T : Control => window.FindControl<T>(name)!;

    public static string? Text(Window window, string name) => Get<TextBlock>(window, name).Text;

    public static void Click(Window window, string name) => Click(Get<Button>(window, name));

    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Lets the window's awaited work run until <paramref name="done"/> holds.</summary>
    public static async Task UntilAsync(Func<bool> done, int tries = 500)
    {
        for (var i = 0; i < tries && !done(); i++)
        {
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
        }
        Assert.True(done());
    }
}
