/*
 * Drives the maintenance window headless over a real player rig and checks what each button does
 * to the stored state. Rig.OpenAsync builds the player, can set a PIN or complete first setup on a
 * folder and start the host, then shows the window and waits for it to settle. Each test fills or
 * clicks named controls through HeadlessUi and polls with UntilAsync until a status text changes
 * before asserting. Disposal closes the window first, then disposes the kiosk controller and
 * finally the player the window was built over.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Signage.Linux;
using Signage.Linux.Kiosk;
using Signage.Linux.Media;
using Signage.Player;
using Xunit;
using static Signage.Tests.HeadlessUi;

namespace Signage.Tests;

public sealed class MaintenanceWindowTests
{
    /// <summary>The maintenance window over AppServices and PlayerHost on a temporary root, shown headless.</summary>
    private sealed class Rig : IAsyncDisposable
    {
        public PlayerRig Player { get; private set; } = null!;
        public MaintenanceWindow Window { get; private set; } = null!;
        private LinuxKioskController _kiosk = null!;

        /// <summary>
        /// The PIN and the first setup are applied before the window is constructed, so the window
        /// opens on the state they leave behind; with a folder the host is also started before the
        /// window sees it.
        /// </summary>
        public static async Task<Rig> OpenAsync(string? pin = null, string? folder = null)
        {
            var rig = new Rig { Player = await PlayerRig.OpenAsync(new AvaloniaMediaValidator()) };
            if (pin is not null) await rig.Player.Services.Maintenance.SetPinAsync(pin, CancellationToken.None);
            if (folder is not null)
            {
                await rig.Player.Host.CompleteFirstSetupAsync(PlayerSettings.Default with { FolderUrls = [folder] }, CancellationToken.None);
                await rig.Player.Host.StartAsync(CancellationToken.None);
            }
            rig._kiosk = new LinuxKioskController(rig.Player.Services.Log);
            rig.Window = new MaintenanceWindow(rig.Player.Services, rig.Player.Host, rig._kiosk);
            rig.Window.Show();
            // With a PIN the lock panel is expected, so the condition is true at once; without one
            // the wait lasts until the main panel is visible, so no test clicks into a window that
            // is still loading.
            await UntilAsync(() => pin is not null || Get<Control>(rig.Window, "MainPanel").IsVisible);
            return rig;
        }

        public async ValueTask DisposeAsync()
        {
            // Closed first, while the services, host and kiosk controller it was built over are
            // still alive.
            Window.Close();
            _kiosk.Dispose();
            await Player.DisposeAsync();
        }
    }

    [AvaloniaFact]
    public async Task WrongPinShowsTheAttemptsLeftAndTheRightPinUnlocks()
    {
        await using var rig = await Rig.OpenAsync(pin: "2468");
        Assert.True(Get<Control>(rig.Window, "LockPanel").IsVisible);

        Get<TextBox>(rig.Window, "PinBox").Text = "1111";
        Click(rig.Window, "UnlockButton");
        // The status starts empty, so any text at all means the unlock attempt has finished.
        await UntilAsync(() => Text(rig.Window, "LockStatus")?.Length > 0);
        // One wrong entry leaves four attempts, and the message counts them.
        Assert.Equal("Incorrect PIN. 4 attempt(s) left before a lockout.", Text(rig.Window, "LockStatus"));

        Get<TextBox>(rig.Window, "PinBox").Text = "2468";
        Click(rig.Window, "UnlockButton");
        // The right PIN swaps the lock panel for the main panel.
        await UntilAsync(() => Get<Control>(rig.Window, "MainPanel").IsVisible);
        Assert.False(Get<Control>(rig.Window, "LockPanel").IsVisible);
    }

    [AvaloniaFact]
    public async Task SaveSettingsStoresTheSecondsAndRefusesABadValueWithItsMessage()
    {
        await using var rig = await Rig.OpenAsync();

        Get<TextBox>(rig.Window, "DurationBox").Text = "12";
        Click(rig.Window, "SaveSettingsButton");
        await UntilAsync(() => Text(rig.Window, "SettingsStatus") == "Saved.");
        Assert.Equal(TimeSpan.FromSeconds(12), rig.Player.Host.Settings.SlideDuration);

        Get<TextBox>(rig.Window, "DurationBox").Text = "1";
        Click(rig.Window, "SaveSettingsButton");
        // The status still reads Saved. from the first save, so the wait is for it to change
        // rather than for any text to appear.
        await UntilAsync(() => Text(rig.Window, "SettingsStatus") != "Saved.");
        Assert.Equal("Seconds per image must be between 3 and 300 seconds.", Text(rig.Window, "SettingsStatus"));
        // The refused value of 1 leaves the stored 12 seconds untouched.
        Assert.Equal(TimeSpan.FromSeconds(12), rig.Player.Host.Settings.SlideDuration);
    }

    [AvaloniaFact]
    public async Task SyncNowSyncsTheLocalFolder()
    {
        using var pictures = new TempDir();
        // A 1x1 PNG.
        File.WriteAllBytes(pictures.File("a.png"), Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg=="));
        // Passing the folder completes first setup on it and starts the host before the window
        // opens.
        await using var rig = await Rig.OpenAsync(folder: pictures.Path);

        Click(rig.Window, "SyncNowButton");
        await UntilAsync(() => Text(rig.Window, "SettingsStatus")?.StartsWith("Sync finished", StringComparison.Ordinal) == true);
        // One picture in the folder gives one added file in the sync summary and one file in the
        // asset cache.
        Assert.Contains("added 1,", Text(rig.Window, "SyncText"));
        Assert.Single(Directory.GetFiles(Path.Combine(rig.Player.Services.Paths.CacheRoot, "assets")));
    }

    [AvaloniaFact]
    public async Task ClearCachedContentEmptiesTheCacheAfterYes()
    {
        await using var rig = await Rig.OpenAsync();
        // The assets directory is created first because a fresh rig may not have one yet.
        var cached = Path.Combine(Directory.CreateDirectory(Path.Combine(rig.Player.Services.Paths.CacheRoot, "assets")).FullName, "x.jpg");
        File.WriteAllBytes(cached, [1, 2, 3]);

        Click(rig.Window, "ClearCacheButton");
        // Clearing asks for confirmation in an owned window; the test waits for that window and
        // clicks its button whose content is Yes.
        await UntilAsync(() => rig.Window.OwnedWindows.Count == 1);
        Click(rig.Window.OwnedWindows[0].GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, "Yes")));
        await UntilAsync(() => Text(rig.Window, "SupportStatus")?.Length > 0);

        Assert.StartsWith("Cleared 1 cached file(s).", Text(rig.Window, "SupportStatus"));
        Assert.False(File.Exists(cached));
    }

    [AvaloniaFact]
    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    public async Task TheActivationEmailDraftCarriesThePurchaseEmail()
    {
        await using var rig = await Rig.OpenAsync();
        // xdg-open is replaced by a script that records the address it is given.
        var bin = Directory.CreateDirectory(rig.Player.Dir.File("bin")).FullName;
        var opened = rig.Player.Dir.File("opened.txt");
        // The stub writes its first argument with no newline, so the file holds exactly the URI it
        // was given.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\nprintf '%s' \"$1\" > '{opened}'\n");
        // Mode 0755: the owner may read, write and execute, group and others may read and execute,
        // so the shell can run the stub.
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), (UnixFileMode)0b111_101_101);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Prepending puts the stub ahead of any real xdg-open; PATH is process-wide, so the
        // finally restores it even if the wait times out.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            Get<TextBox>(rig.Window, "PurchaseEmailBox").Text = "owner@example.com";
            Get<TextBox>(rig.Window, "OrderIdBox").Text = "ORD-7";
            Click(rig.Window, "EmailActivationButton");
            // The shell creates the file before printf writes to it, so an empty file does not yet
            // count as the result.
            await UntilAsync(() => File.Exists(opened) && new FileInfo(opened).Length > 0);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }

        // The mailto URI is percent-encoded; unescaping it lets the plain field lines be matched.
        var mailto = Uri.UnescapeDataString(File.ReadAllText(opened));
        Assert.StartsWith("mailto:", mailto);
        Assert.Contains("Purchase email: owner@example.com", mailto);
        Assert.Contains("Order ID: ORD-7", mailto);
        Assert.Equal("An email draft was opened in your mail app.", Text(rig.Window, "ActivationStatus"));
    }
}
