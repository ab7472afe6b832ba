using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Signage.Tests.HeadlessApp))]

namespace Signage.Tests;

/// <summary>The Linux program's App (its theme, resources and style classes) on Avalonia's headless platform.</summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Signage.Linux.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
