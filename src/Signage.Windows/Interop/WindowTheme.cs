using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;

namespace Signage.Windows.Interop;

/// <summary>
/// Matches a window's title bar to the Windows app theme (light or dark) through DWM.
/// </summary>
public static class WindowTheme
{
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    /// <summary>
    /// Applies the title-bar theme, now when the window already has a handle, else once it gets
    /// one. The callers' <paramref name="compactHeader"/> changes nothing here.
    /// </summary>
    public static void ApplyTitleBar(Window window, bool compactHeader)
    {
        ArgumentNullException.ThrowIfNull(window);
        if (new WindowInteropHelper(window).Handle != 0)
        {
            Apply(window);
            return;
        }

        window.SourceInitialized += (_, _) => Apply(window);
    }

    private static void Apply(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        // AppsUseLightTheme is 0 for dark; a missing value means light, the Windows default.
        using var personalize = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
        var dark = personalize?.GetValue("AppsUseLightTheme") is int light && light == 0 ? 1 : 0;
        // Older Windows builds reject this attribute; the title bar then keeps its default look.
        _ = NativeMethods.DwmSetWindowAttribute(hwnd, NativeMethods.DwmUseImmersiveDarkMode, ref dark, sizeof(int));
    }
}
