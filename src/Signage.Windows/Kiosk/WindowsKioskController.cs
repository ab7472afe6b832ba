using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Signage.Core.Contracts;
using Signage.Player;
using Signage.Windows.Interop;

namespace Signage.Windows.Kiosk;

/// <summary>
/// The player's hold on the screen: full screen on the chosen monitor, the display kept awake,
/// the cursor hidden while the mouse is still, start at sign-in, and what the Windows edition
/// allows for kiosk use.
/// </summary>
public sealed class WindowsKioskController : IWindowsKioskController, IDisposable
{
    /// <summary>The per-user Run key that starts programs at sign-in.</summary>
    public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>This program's value under <see cref="RunKey"/>.</summary>
    public const string RunValueName = "AdaptiveSolo";

    /// <summary>How long the mouse has to be still before the cursor is hidden.</summary>
    public static readonly TimeSpan CursorIdle = TimeSpan.FromSeconds(3);

    private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

    private readonly RotatingFileLogger _log;
    private readonly DispatcherTimer _cursorTimer = new() { Interval = CursorIdle };
    private Window? _cursorWindow;
    private Point? _lastMouse;
    private bool _cursorSuspended;
    private bool _fullScreen;
    private WindowStyle _savedStyle;
    private ResizeMode _savedResize;

    /// <summary>Logs what Windows refuses to <paramref name="log"/>.</summary>
    public WindowsKioskController(RotatingFileLogger log)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _cursorTimer.Tick += OnCursorIdle;
    }

    /// <summary>The window full screen applies to.</summary>
    public Window? Target { get; set; }

    /// <summary>The monitor to cover, by <see cref="MonitorPlacement.Id"/>; the primary monitor when null or gone.</summary>
    public string? PreferredMonitorId { get; set; }

    /// <summary>Every connected monitor in device pixels, in the order Windows lists them.</summary>
    public static IEnumerable<MonitorPlacement> ListMonitors()
    {
        var monitors = new List<MonitorPlacement>();
        NativeMethods.EnumDisplayMonitors(0, 0, (nint handle, nint hdc, ref NativeMethods.Rect bounds, nint data) =>
        {
            var info = new NativeMethods.MonitorInfoEx { Size = System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.MonitorInfoEx>() };
            if (NativeMethods.GetMonitorInfo(handle, ref info))
            {
                var r = info.Monitor;
                var primary = (info.Flags & NativeMethods.MonitorInfoPrimary) != 0;
                var width = r.Right - r.Left;
                var height = r.Bottom - r.Top;
                monitors.Add(new MonitorPlacement(
                    info.Device,
                    $"Display {monitors.Count + 1} ({width} × {height}){(primary ? ", main display" : string.Empty)}",
                    r.Left,
                    r.Top,
                    width,
                    height,
                    primary));
            }

            return true;
        }, 0);
        return monitors;
    }

    /// <summary>
    /// Home editions have neither kiosk route, Pro has Assigned Access, and Enterprise,
    /// Education and IoT Enterprise have Assigned Access and Shell Launcher.
    /// </summary>
    public Task<KioskCapabilities> DetectCapabilitiesAsync(CancellationToken ct) => Task.Run(() =>
    {
        using var key = Registry.LocalMachine.OpenSubKey(CurrentVersionKey);
        var edition = key?.GetValue("EditionID") as string ?? string.Empty;
        var both = edition.StartsWith("Enterprise", StringComparison.OrdinalIgnoreCase)
            || edition.StartsWith("Education", StringComparison.OrdinalIgnoreCase)
            || edition.StartsWith("IoTEnterprise", StringComparison.OrdinalIgnoreCase);
        var pro = edition.StartsWith("Professional", StringComparison.OrdinalIgnoreCase);
        return new KioskCapabilities(both, both || pro, key?.GetValue("ProductName") as string ?? "Unknown Windows edition");
    }, ct);

    /// <summary>
    /// Makes <see cref="Target"/> a borderless topmost window covering the preferred monitor and
    /// keeps the display awake.
    /// </summary>
    public async Task EnterFullScreenAsync(CancellationToken ct)
    {
        if (Target is not { } window)
        {
            return;
        }

        if (!_fullScreen)
        {
            _savedStyle = window.WindowStyle;
            _savedResize = window.ResizeMode;
            _fullScreen = true;
        }

        window.WindowStyle = WindowStyle.None;
        window.ResizeMode = ResizeMode.NoResize;
        window.WindowState = WindowState.Normal;
        window.Topmost = true;
        ApplyPlacement(window);
        window.Activate();
        if (!await RequestDisplayAwakeAsync(ct).ConfigureAwait(true))
        {
            _log.Write("kiosk", "Windows refused to keep the display awake.");
        }
    }

    /// <summary>Gives <see cref="Target"/> its frame back and lets the display sleep again.</summary>
    public Task ExitFullScreenAsync(CancellationToken ct)
    {
        NativeMethods.SetThreadExecutionState(NativeMethods.EsContinuous);
        SuspendCursorAutoHide();
        if (Target is { } window && _fullScreen)
        {
            window.Topmost = false;
            window.WindowStyle = _savedStyle;
            window.ResizeMode = _savedResize;
        }

        _fullScreen = false;
        return Task.CompletedTask;
    }

    /// <summary>Adds or removes this executable under the current user's Run key.</summary>
    public Task ConfigureStartAtLogonAsync(bool enabled, CancellationToken ct)
    {
        using var run = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
        if (enabled && Environment.ProcessPath is { } path)
        {
            run.SetValue(RunValueName, "\"" + path + "\"", RegistryValueKind.String);
        }
        else
        {
            run.DeleteValue(RunValueName, throwOnMissingValue: false);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Keeps the system and display on for as long as this (UI) thread runs; false when Windows
    /// refuses.
    /// </summary>
    public Task<bool> RequestDisplayAwakeAsync(CancellationToken ct) =>
        Task.FromResult(NativeMethods.SetThreadExecutionState(
            NativeMethods.EsContinuous | NativeMethods.EsSystemRequired | NativeMethods.EsDisplayRequired) != 0);

    /// <summary>Covers the preferred monitor (else the primary one) with <paramref name="window"/>.</summary>
    public void ApplyPlacement(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        var monitors = ListMonitors().ToList();
        var monitor = monitors.FirstOrDefault(m => string.Equals(m.Id, PreferredMonitorId, StringComparison.Ordinal))
            ?? monitors.FirstOrDefault(m => m.IsPrimary)
            ?? monitors.FirstOrDefault();
        if (monitor is null)
        {
            return;
        }

        // Monitor bounds are device pixels; WPF places windows in device-independent units.
        var dpi = VisualTreeHelper.GetDpi(window);
        window.Left = monitor.X / dpi.DpiScaleX;
        window.Top = monitor.Y / dpi.DpiScaleY;
        window.Width = monitor.Width / dpi.DpiScaleX;
        window.Height = monitor.Height / dpi.DpiScaleY;
    }

    /// <summary>Hides the cursor over <paramref name="window"/> once the mouse has been still a while.</summary>
    public void AttachCursorAutoHide(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        if (_cursorWindow is { } previous)
        {
            previous.MouseMove -= OnMouseMove;
        }

        _cursorWindow = window;
        window.MouseMove += OnMouseMove;
        _cursorSuspended = false;
        _cursorTimer.Start();
    }

    /// <summary>Shows the cursor and keeps it shown until <see cref="ResumeCursorAutoHide"/>.</summary>
    public void SuspendCursorAutoHide()
    {
        _cursorSuspended = true;
        _cursorTimer.Stop();
        if (_cursorWindow is { } window)
        {
            window.Cursor = null;
        }
    }

    /// <summary>Starts hiding the idle cursor again.</summary>
    public void ResumeCursorAutoHide()
    {
        _cursorSuspended = false;
        if (_cursorWindow is not null)
        {
            _cursorTimer.Start();
        }
    }

    /// <summary>Stops hiding the cursor and lets the display sleep again.</summary>
    public void Dispose()
    {
        _cursorTimer.Stop();
        _cursorTimer.Tick -= OnCursorIdle;
        if (_cursorWindow is { } window)
        {
            window.MouseMove -= OnMouseMove;
        }

        NativeMethods.SetThreadExecutionState(NativeMethods.EsContinuous);
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        // WPF also raises MouseMove when only the cursor changed, so a move counts only when the
        // position did.
        var position = e.GetPosition(_cursorWindow);
        if (_lastMouse == position || _cursorSuspended || _cursorWindow is not { } window)
        {
            return;
        }

        _lastMouse = position;
        window.Cursor = null;
        _cursorTimer.Stop();
        _cursorTimer.Start();
    }

    private void OnCursorIdle(object? sender, EventArgs e)
    {
        _cursorTimer.Stop();
        if (!_cursorSuspended && _cursorWindow is { } window)
        {
            window.Cursor = Cursors.None;
        }
    }
}
