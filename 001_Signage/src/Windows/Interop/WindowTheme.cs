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
    /// one. A compact header also asks for the small window corners.
    /// </summary>
    public static void ApplyTitleBar(Window window, bool compactHeader)
    {
        ArgumentNullException.ThrowIfNull(window);
        if (new WindowInteropHelper(window).Handle != 0)
        {
            Apply(window, compactHeader);
            return;
        }

        window.SourceInitialized += (_, _) => Apply(window, compactHeader);
    }

    private static void Apply(Window window, bool compactHeader)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        // AppsUseLightTheme is 0 for dark; a missing value means light, the Windows default.
        using var personalize = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
        var dark = personalize?.GetValue("AppsUseLightTheme") is int light && light == 0 ? 1 : 0;
        // Older Windows builds reject these attributes; the title bar then keeps its default look.
        _ = NativeMethods.DwmSetWindowAttribute(hwnd, NativeMethods.DwmUseImmersiveDarkMode, ref dark, sizeof(int));
        if (compactHeader)
        {
            var roundSmall = 3;
            _ = NativeMethods.DwmSetWindowAttribute(hwnd, NativeMethods.DwmWindowCornerPreference, ref roundSmall, sizeof(int));
        }
    }
}
