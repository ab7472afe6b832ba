using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Signage.Linux;
using Signage.Linux.Kiosk;
using Signage.Linux.Media;
using Signage.Player;
using Xunit;

namespace Signage.Tests;

public sealed class MaintenanceWindowTests
{
    /// <summary>The maintenance window over AppServices and PlayerHost on a temporary root, shown headless.</summary>
    private sealed class Rig : IAsyncDisposable
    {
        public TempDir Dir => _player.Dir;
        public AppServices Services => _player.Services;
        public PlayerHost Host => _player.Host;
        public MaintenanceWindow Window { get; private set; } = null!;
        private PlayerRig _player = null!;
        private LinuxKioskController _kiosk = null!;

        public static async Task<Rig> OpenAsync(string? pin = null, string? folder = null)
        {
            var rig = new Rig { _player = await PlayerRig.OpenAsync(new AvaloniaMediaValidator()) };
            if (pin is not null) await rig.Services.Maintenance.SetPinAsync(pin, CancellationToken.None);
            if (folder is not null)
            {
                await rig.Host.CompleteFirstSetupAsync(PlayerSettings.Default with { FolderUrls = [folder] }, CancellationToken.None);
                await rig.Host.StartAsync(CancellationToken.None);
            }
            rig._kiosk = new LinuxKioskController(rig.Services.Log);
            rig.Window = new MaintenanceWindow(rig.Services, rig.Host, rig._kiosk);
            rig.Window.Show();
            await UntilAsync(() => pin is not null || rig.Get<Control>("MainPanel").IsVisible);
            return rig;
        }

        public T Get<T>(string name) where T : Control => HeadlessUi.Get<T>(Window, name);

        public string? Text(string name) => HeadlessUi.Text(Window, name);

        public void Click(string name) => HeadlessUi.Click(Window, name);

        public static void Click(Button button) => HeadlessUi.Click(button);

        public static Task UntilAsync(Func<bool> done) => HeadlessUi.UntilAsync(done);

        public async ValueTask DisposeAsync()
        {
            Window.Close();
            _kiosk.Dispose();
            await _player.DisposeAsync();
        }
    }

    [AvaloniaFact]
    public async Task WrongPinShowsTheAttemptsLeftAndTheRightPinUnlocks()
    {
        await using var rig = await Rig.OpenAsync(pin: "2468");
        Assert.True(rig.Get<Control>("LockPanel").IsVisible);

        rig.Get<TextBox>("PinBox").Text = "1111";
        rig.Click("UnlockButton");
        await Rig.UntilAsync(() => rig.Text("LockStatus")?.Length > 0);
        Assert.Equal("Incorrect PIN. 4 attempt(s) left before a lockout.", rig.Text("LockStatus"));

        rig.Get<TextBox>("PinBox").Text = "2468";
        rig.Click("UnlockButton");
        await Rig.UntilAsync(() => rig.Get<Control>("MainPanel").IsVisible);
        Assert.False(rig.Get<Control>("LockPanel").IsVisible);
    }

    [AvaloniaFact]
    public async Task SaveSettingsStoresTheSecondsAndRefusesABadValueWithItsMessage()
    {
        await using var rig = await Rig.OpenAsync();

        rig.Get<TextBox>("DurationBox").Text = "12";
        rig.Click("SaveSettingsButton");
        await Rig.UntilAsync(() => rig.Text("SettingsStatus") == "Saved.");
        Assert.Equal(TimeSpan.FromSeconds(12), rig.Host.Settings.SlideDuration);

        rig.Get<TextBox>("DurationBox").Text = "1";
        rig.Click("SaveSettingsButton");
        await Rig.UntilAsync(() => rig.Text("SettingsStatus") != "Saved.");
        Assert.Equal("Seconds per image must be between 3 and 300 seconds.", rig.Text("SettingsStatus"));
        Assert.Equal(TimeSpan.FromSeconds(12), rig.Host.Settings.SlideDuration);
    }

    [AvaloniaFact]
    public async Task SyncNowSyncsTheLocalFolder()
    {
        using var pictures = new TempDir();
        // A 1x1 PNG.
        File.WriteAllBytes(pictures.File("a.png"), Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg=="));
        await using var rig = await Rig.OpenAsync(folder: pictures.Path);

        rig.Click("SyncNowButton");
        await Rig.UntilAsync(() => rig.Text("SettingsStatus")?.StartsWith("Sync finished", StringComparison.Ordinal) == true);
        Assert.Contains("added 1,", rig.Text("SyncText"));
        Assert.Single(Directory.GetFiles(Path.Combine(rig.Services.Paths.CacheRoot, "assets")));
    }

    [AvaloniaFact]
    public async Task ClearCachedContentEmptiesTheCacheAfterYes()
    {
        await using var rig = await Rig.OpenAsync();
        var cached = Path.Combine(Directory.CreateDirectory(Path.Combine(rig.Services.Paths.CacheRoot, "assets")).FullName, "x.jpg");
        File.WriteAllBytes(cached, [1, 2, 3]);

        rig.Click("ClearCacheButton");
        await Rig.UntilAsync(() => rig.Window.OwnedWindows.Count == 1);
        Rig.Click(rig.Window.OwnedWindows[0].GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, "Yes")));
        await Rig.UntilAsync(() => rig.Text("SupportStatus")?.Length > 0);

        Assert.StartsWith("Cleared 1 cached file(s).", rig.Text("SupportStatus"));
        Assert.False(File.Exists(cached));
    }

    [AvaloniaFact]
    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    public async Task TheActivationEmailDraftCarriesThePurchaseEmail()
    {
        await using var rig = await Rig.OpenAsync();
        // xdg-open is replaced by a script that records the address it is given.
        var bin = Directory.CreateDirectory(rig.Dir.File("bin")).FullName;
        var opened = rig.Dir.File("opened.txt");
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\nprintf '%s' \"$1\" > '{opened}'\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), (UnixFileMode)0b111_101_101);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            rig.Get<TextBox>("PurchaseEmailBox").Text = "owner@example.com";
            rig.Get<TextBox>("OrderIdBox").Text = "ORD-7";
            rig.Click("EmailActivationButton");
            await Rig.UntilAsync(() => File.Exists(opened) && new FileInfo(opened).Length > 0);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }

        var mailto = Uri.UnescapeDataString(File.ReadAllText(opened));
        Assert.StartsWith("mailto:", mailto);
        Assert.Contains("Purchase email: owner@example.com", mailto);
        Assert.Contains("Order ID: ORD-7", mailto);
        Assert.Equal("An email draft was opened in your mail app.", rig.Text("ActivationStatus"));
    }
}
