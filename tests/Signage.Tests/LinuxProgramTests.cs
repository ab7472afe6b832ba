/*
 * Runs parts of the Linux program on Avalonia's headless platform and on the file system. The UI
 * tests cover the terms window recording consent or not, the player moving from a seed picture to
 * synced pictures and on to the fallback view when a picture's file goes, and the weather slide's
 * days. The rest needs no UI: the single-instance lock, the greetd auto-login edit and its revert,
 * the media validator's refusals and the rules that pick MAC addresses. UI tests open a full
 * player rig, find controls by name or button text, and use UntilAsync to wait until the expected
 * change shows.
 */
using System.Buffers.Binary;
using System.Net.NetworkInformation;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Media.Imaging;
using Signage.Core.Identity;
using Signage.Linux;
using Signage.Linux.Kiosk;
using Signage.Linux.Media;
using Signage.Linux.Views;
using Signage.Player;
using SkiaSharp;
using Xunit;

namespace Signage.Tests;

public sealed class LinuxProgramTests
{
    /// <summary>
    /// HeadlessUi.UntilAsync waits 20 ms and runs the UI thread's queued jobs on each try, so 400
    /// tries give up after at least 8 seconds.
    /// </summary>
    private static Task UntilAsync(Func<bool> done, int tries) => HeadlessUi.UntilAsync(done, tries);

    /// <summary>
    /// Finds the one button whose Content equals the given text; Single throws when none or more
    /// than one matches.
    /// </summary>
    private static void Click(Window window, string content) =>
        HeadlessUi.Click(window.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, content)));

    [AvaloniaFact]
    public async Task TermsAgreeRecordsAcceptanceAndDeclineDoesNot()
    {
        await using var rig = await PlayerRig.OpenAsync(new AvaloniaMediaValidator());
        var services = rig.Services;
        var store = TermsAcceptanceStore.For(services.Paths);
        var next = new List<Window>();

        // Declining must leave the terms to be shown again for the date asked about.
        var declined = Program.CreateTermsWindow(store, services, () => new Window());
        declined.Show();
        Click(declined, "Decline");
        Assert.Equal(TermsDecision.MustShow, store.Decide("2026-10-13"));

        // This factory keeps each window it makes, so the test can check that agreeing opened
        // exactly one next window and showed it.
        var agreed = Program.CreateTermsWindow(store, services, () => { var w = new Window(); next.Add(w); return w; });
        agreed.Show();
        Click(agreed, "I agree");
        // After agreeing, the same date must be skipped; the next window is closed at the end so
        // it does not stay open after the test.
        Assert.Equal(TermsDecision.Skip, store.Decide("2026-10-13"));
        Assert.True(Assert.Single(next).IsVisible);
        next[0].Close();
    }

    [AvaloniaFact]
    public async Task PlayerShowsASeedThenSyncedPicturesInTurnAndTheFallbackForAMissingOne()
    {
        await using var rig = await PlayerRig.OpenAsync(new AvaloniaMediaValidator());
        var (services, host) = (rig.Services, rig.Host);
        // Two 40 by 30 PNGs of different colours in a local folder serve as the folder to sync, so
        // the two bitmaps on screen can be told apart.
        var pictures = Directory.CreateDirectory(rig.Dir.File("pictures")).FullName;
        WritePng(Path.Combine(pictures, "a.png"), SKColors.CornflowerBlue);
        WritePng(Path.Combine(pictures, "b.png"), SKColors.Orange);
        await host.CompleteFirstSetupAsync(PlayerSettings.Default with
        {
            FolderUrls = [pictures],
            SlideDuration = TimeSpan.FromSeconds(3),
            Transition = SlideTransition.Cut,
        }, CancellationToken.None);
        using var kiosk = new LinuxKioskController(services.Log);
        var window = new PlayerWindow(host, kiosk, services);
        window.Show();

        // Nothing synced yet: a seed picture plays.
        await window.StartPlaybackAsync();
        // Before any sync the scheduler must be on a seed slide, with exactly one image layer
        // holding a bitmap.
        Assert.IsType<SlideDescriptor.Seed>(host.Scheduler.Current);
        var seed = Assert.IsAssignableFrom<Bitmap>(Shown(window));

        // One sync run must put a synced picture on screen in place of the seed within 400 tries.
        await host.Sync!.RunOnceNowAsync(CancellationToken.None);
        await UntilAsync(() => Shown(window) is { } shown && shown != seed, 400);
        var first = Assert.IsType<SlideDescriptor.Image>(host.Scheduler.Current);
        var firstBitmap = Shown(window);
        // The NOT LICENSED badge stays above the layer that came in.
        var badge = window.FindControl<Border>("LicenseBadge")!;
        Assert.True(badge.IsVisible && badge.ZIndex > window.FindControl<Grid>("LayerA")!.ZIndex
            && badge.ZIndex > window.FindControl<Grid>("LayerB")!.ZIndex);

        // Deleting the file of the picture on screen must move the scheduler to the other picture,
        // and after that the fallback view must come in with no bitmap on either layer.
        File.Delete(first.AssetPath);
        await UntilAsync(() => Shown(window) is { } shown && shown != firstBitmap, 400);
        Assert.NotEqual(first.AssetPath, Assert.IsType<SlideDescriptor.Image>(host.Scheduler.Current).AssetPath);
        await UntilAsync(() => Layer(window) is FallbackSlideView, 400);
        Assert.Null(Shown(window));
        await window.StopPlaybackAsync();
        window.Close();
    }

    /// <summary>The one picture on screen; the outgoing layer is cleared after each change.</summary>
    private static Bitmap? Shown(Window window) =>
        new[] { "ImageA", "ImageB" }.Select(n => window.FindControl<Image>(n)!.Source).OfType<Bitmap>().SingleOrDefault();

    /// <summary>
    /// Returns the content of whichever content layer is set; SingleOrDefault throws if both hold
    /// content, so this also checks that only one layer is in use.
    /// </summary>
    private static object? Layer(Window window) =>
        new[] { "ContentA", "ContentB" }.Select(n => window.FindControl<ContentControl>(n)!.Content).SingleOrDefault(c => c is not null);

    /// <summary>
    /// Encodes a solid 40 by 30 bitmap of one colour as PNG and writes it to the path.
    /// </summary>
    private static void WritePng(string path, SKColor color)
    {
        using var bitmap = new SKBitmap(40, 30);
        bitmap.Erase(color);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
    }

    [AvaloniaFact]
    public void WeatherSlideShowsTheForecastDaysWithTodayMarked()
    {
        // Today comes from the local clock, since the first forecast day is the one that must be
        // marked as today.
        var today = DateOnly.FromDateTime(DateTime.Now);
        var view = new WeatherSlideView();
        // The second day has no condition, icon or temperatures; its line must show the empty
        // state and the first line must not.
        view.Update(new Signage.Core.Models.WeatherSnapshot(
            new("Boston, MA", 42.36, -71.06, "GeoNames", false), Signage.Core.Models.TemperatureUnit.Fahrenheit,
            [new(today, "Sunny", "clear-day", 68, 52, "5 mph SW", 20), new(today.AddDays(1), null, null, null, null)],
            DateTimeOffset.UtcNow, ""));

        Assert.Equal("Boston, MA", view.LocationText.Text);
        Assert.Contains("National Weather Service", view.MetaText.Text);
        var lines = Assert.IsAssignableFrom<IReadOnlyList<WeatherDayLine>>(view.LandscapeDays.ItemsSource);
        Assert.Equal([true, false], lines.Select(line => line.IsToday));
        Assert.Equal(("Sunny", false, true), (lines[0].Condition, lines[0].EmptyVisible, lines[1].EmptyVisible));
    }

    [Fact]
    public void SingleInstanceLockRefusesASecondHolderUntilTheFirstLetsGo()
    {
        using var dir = new TempDir();
        // While the first holder is open, a second attempt on the same path must report the lock
        // held; once the first is disposed, a new attempt must get it.
        using (var first = SingleInstanceGuard.TryAcquire(dir.File("run/solo.lock")))
        {
            Assert.Equal(SingleInstanceLockOutcome.Acquired, first.Outcome);
            using var second = SingleInstanceGuard.TryAcquire(dir.File("run/solo.lock"));
            Assert.Equal(SingleInstanceLockOutcome.HeldByAnotherInstance, second.Outcome);
        }
        using (var again = SingleInstanceGuard.TryAcquire(dir.File("run/solo.lock")))
        {
            Assert.Equal(SingleInstanceLockOutcome.Acquired, again.Outcome);
        }
    }

    [Fact]
    public async Task GreetdAutologinWritesInitialSessionAndRevertRestoresTheEarlierFile()
    {
        using var dir = new TempDir();
        const string original = "[terminal]\nvt = 1\n\n[default_session]\ncommand = \"agreety --cmd /bin/sh\"\nuser = \"greeter\"\n";
        File.WriteAllText(dir.File("config.toml"), original);
        // A passwd file listing the kiosk user next to root is passed in for the configurator to
        // read.
        File.WriteAllText(dir.File("passwd"), "root:x:0:0::/root:/bin/sh\nadaptivesolo-kiosk:x:990:990::/var/lib/k:/usr/sbin/nologin\n");
        var greetd = new GreetdAutologinConfigurator(dir.File("config.toml"), null, dir.File("passwd"), null);

        // Configuring must keep the default session as it was and put an initial_session, which
        // runs the kiosk script as the kiosk user, at the end of the file.
        var result = await greetd.ConfigureAsync("adaptivesolo-kiosk", "/opt/adaptive-solo/kiosk-session.sh", CancellationToken.None);
        Assert.True(result.Succeeded, result.Summary);
        var written = File.ReadAllText(dir.File("config.toml"));
        Assert.Contains("[default_session]\ncommand = \"agreety --cmd /bin/sh\"", written);
        Assert.EndsWith("[initial_session]\ncommand = \"/opt/adaptive-solo/kiosk-session.sh\"\nuser = \"adaptivesolo-kiosk\"\n", written);

        // Reverting must restore the earlier file exactly, and a second revert must also succeed
        // and leave it unchanged.
        Assert.True((await greetd.RevertAsync(CancellationToken.None)).Succeeded);
        Assert.Equal(original, File.ReadAllText(dir.File("config.toml")));
        Assert.True((await greetd.RevertAsync(CancellationToken.None)).Succeeded);
        Assert.Equal(original, File.ReadAllText(dir.File("config.toml")));
    }

    [Fact]
    public async Task MediaValidatorRefusesANonImageAndAnOverSizeHeader()
    {
        using var dir = new TempDir();
        File.WriteAllText(dir.File("notes.jpg"), "not a picture");
        // The IHDR data claims 10,000 by 5,000 pixels, bit depth 8 and colour type 2 (truecolour):
        // 50 million pixels, over the validator's 40 megapixel limit, though the file itself is
        // tiny.
        var ihdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr, 10_000);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), 5_000);
        ihdr[8] = 8;
        ihdr[9] = 2;
        // The PNG signature comes first, then IHDR, an empty IDAT and IEND, each with a correct
        // CRC, so the header itself is well formed.
        File.WriteAllBytes(dir.File("huge.png"), [137, 80, 78, 71, 13, 10, 26, 10, .. Chunk("IHDR", ihdr), .. Chunk("IDAT", []), .. Chunk("IEND", [])]);
        var validator = new AvaloniaMediaValidator();

        // Text saved under a .jpg name must be refused for its content, whatever its extension.
        Assert.Equal("not a readable image", (await validator.ValidateAsync(dir.File("notes.jpg"), CancellationToken.None)).Reason);
        var huge = await validator.ValidateAsync(dir.File("huge.png"), CancellationToken.None);
        Assert.False(huge.Ok);
        Assert.Equal("larger than 40 megapixels decoded", huge.Reason);
    }

    /// <summary>A PNG chunk: length, type, data, CRC-32 over type and data.</summary>
    private static byte[] Chunk(string type, byte[] data)
    {
        // The CRC covers the four type bytes and the data, not the length field.
        byte[] body = [.. Encoding.ASCII.GetBytes(type), .. data];
        var crc = ~0u;
        foreach (var b in body)
        {
            crc ^= b;
            // Bitwise CRC-32 with the reflected polynomial: 0u - (crc & 1) is all ones when the
            // low bit is set and zero otherwise, so the polynomial is XORed in only then.
            for (var k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1)));
        }
        // The length field counts the data alone and goes first, type and data follow from offset
        // 4, and the inverted CRC fills the last 4 bytes, so an empty IEND chunk is 12 bytes.
        var chunk = new byte[body.Length + 8];
        BinaryPrimitives.WriteInt32BigEndian(chunk, data.Length);
        body.CopyTo(chunk, 4);
        BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(chunk.Length - 4), ~crc);
        return chunk;
    }

    [Fact]
    public void AdapterRulesKeepOnlyPhysicalUniversallyAdministeredMacs()
    {
        // Only two MACs may remain, upper-cased, without separators and in input order. Dropped
        // are the first MAC written again without dashes, loopback, the adapters named Virtual and
        // Userspace, a /sys/devices/virtual path, a tunnel, 02:00:00:00:00:01, whose first byte
        // has the locally administered bit set, and an empty address.
        var macs = NetworkAdapterRules.SelectMacAddresses(
        [
            new("Ethernet Connection", NetworkInterfaceType.Ethernet, "00-1A-2B-3C-4D-5E"),
            new("/sys/devices/pci0000:00/0000:00:14.3/net/wlan0", NetworkInterfaceType.Wireless80211, "a0:b1:c2:d3:e4:f5"),
            new("Ethernet Connection #2", NetworkInterfaceType.Ethernet, "001A2B3C4D5E"),
            new("Software Loopback Interface 1", NetworkInterfaceType.Loopback, "000000000001"),
            new("Virtual Ethernet Adapter", NetworkInterfaceType.Ethernet, "00155D010203"),
            new("Userspace Tunnel", NetworkInterfaceType.Ethernet, "00FF11223344"),
            new("/sys/devices/virtual/net/docker0", NetworkInterfaceType.Ethernet, "0242AC110002"),
            new("tun0", NetworkInterfaceType.Tunnel, "001122334455"),
            new("USB Ethernet", NetworkInterfaceType.Ethernet, "02:00:00:00:00:01"),
            new("Bluetooth Device", NetworkInterfaceType.Ethernet, ""),
        ]);

        Assert.Equal(["001A2B3C4D5E", "A0B1C2D3E4F5"], macs);
    }
}
