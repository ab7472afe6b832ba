/*
 * Exercises the joined player services without a UI: local folder sync into the playlist, trial
 * expiry and licensing through a synced licence file, settings validation, PIN lockout, cache
 * clearing, weather refresh, diagnostics redaction, terms acceptance, the activation request and
 * EXIF orientation rules. Rig.OpenAsync builds each PlayerRig with a PNG-only validator and a
 * beacon whose every fetch fails, and the weather test adds a fake web handler. Most tests
 * complete first setup, start the host, call Sync.RunOnceNowAsync directly instead of waiting for
 * the loop, and read results back through BuildStateAsync. Time moves only through the rig's
 * clock.
 */
using System.Buffers.Binary;
using Signage.Core.Contracts;
using Signage.Core.Identity;
using Signage.Core.Licensing;
using Signage.Core.Models;
using Signage.Player;
using Xunit;

namespace Signage.Tests;

/// <summary>The player services as AppServices.CreateAsync joins them, on a temporary root.</summary>
public sealed class PlayerServicesTests
{
    /// <summary>
    /// Canceled if xUnit cancels the running test.
    /// </summary>
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    /// <summary>The shipped seed picture, copied beside the test program through Signage.Player.</summary>
    private static readonly string Picture = Path.Combine(AppContext.BaseDirectory, "assets", "seed", "welcome.png");

    /// <summary>Accepts PNG files and reads their size from the header.</summary>
    private sealed class PngValidator : IMediaValidator
    {
        /// <summary>
        /// Bytes 1 to 3 must spell PNG; width and height are the big-endian 32-bit values at
        /// offsets 16 and 20, the first IHDR fields. A file of 24 bytes or fewer, or without that
        /// mark, is refused with a reason.
        /// </summary>
        public Task<MediaValidation> ValidateAsync(string path, CancellationToken ct)
        {
            var b = File.ReadAllBytes(path);
            return Task.FromResult(b.Length > 24 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G'
                ? new MediaValidation(true, BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(20)), null)
                : new MediaValidation(false, null, null, "not a picture"));
        }
    }

    /// <summary>The licence beacon cannot be reached in a test.</summary>
    private sealed class OfflineBeacon : IBeaconClient
    {
        public Task<string> FetchAsync(CancellationToken ct) => throw new HttpRequestException("offline");
    }

    /// <summary>The player services with the PNG validator, the caller's issuer keys and an offline beacon.</summary>
    private static class Rig
    {
        public static Task<PlayerRig> OpenAsync(TrustedIssuerKeys? issuerKeys = null, HttpMessageHandler? web = null)
            => PlayerRig.OpenAsync(new PngValidator(), issuerKeys, new OfflineBeacon(), web: web);
    }

    [Fact]
    public async Task LocalFolderPicturesSyncIntoThePlaylistAndARemovedOneLeavesIt()
    {
        await using var rig = await Rig.OpenAsync();
        var folder = Directory.CreateDirectory(rig.Dir.File("pictures")).FullName;
        File.Copy(Picture, Path.Combine(folder, "a.png"));
        File.Copy(Picture, Path.Combine(folder, "b.png"));
        // The text file fails validation, so only the two PNGs become playlist entries.
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a picture");
        await rig.Host.CompleteFirstSetupAsync(PlayerSettings.Default with { FolderUrls = [folder] }, Ct);
        await rig.Host.StartAsync(Ct);

        await rig.Host.Sync!.RunOnceNowAsync(Ct);
        var state = await rig.Host.BuildStateAsync(Ct);
        Assert.Equal(2, state.Revision!.Entries.Count);
        Assert.All(state.AssetPaths.Values, path => Assert.True(File.Exists(path)));

        // Once b.png leaves the folder, the next pass drops its entry.
        File.Delete(Path.Combine(folder, "b.png"));
        await rig.Host.Sync.RunOnceNowAsync(Ct);
        Assert.Single((await rig.Host.BuildStateAsync(Ct)).Revision!.Entries);
    }

    [Fact]
    public async Task TrialEndAsksForActivationUntilALicenceFileArrivesThroughSync()
    {
        using var issuer = new TestIssuer();
        // The rig trusts the test issuer's keys, so a licence that issuer signs is accepted.
        await using var rig = await Rig.OpenAsync(issuer.Keys);
        var folder = Directory.CreateDirectory(rig.Dir.File("pictures")).FullName;
        File.Copy(Picture, Path.Combine(folder, "a.png"));
        await rig.Host.CompleteFirstSetupAsync(PlayerSettings.Default with { FolderUrls = [folder] }, Ct);
        await rig.Host.StartAsync(Ct);

        // Eight days on the rig clock is enough for the trial to read as expired.
        rig.Clock.Advance(TimeSpan.FromDays(8));
        var expired = await rig.Host.BuildStateAsync(Ct);
        Assert.True(expired.TrialExpired);
        Assert.False(expired.IsLicensed);

        var device = (await rig.Services.Identity.GetEnrollmentAsync(Ct))!;
        // The licence reaches the player through the synced folder under the handler's extension;
        // it is bound to the enrolled device and stamped with the rig's current time.
        File.WriteAllText(Path.Combine(folder, "player" + LicenseFileHandler.FileExtension),
            issuer.SignLicense(issuer.Payload(device, rig.Clock.UtcNow)));
        await rig.Host.Sync!.RunOnceNowAsync(Ct);

        var licensed = await rig.Host.BuildStateAsync(Ct);
        Assert.True(licensed.IsLicensed);
        // A valid licence also clears the expired flag.
        Assert.False(licensed.TrialExpired);
    }

    [Fact]
    public async Task SettingsValidationRefusesBadValuesWithItsMessages()
    {
        await using var rig = await Rig.OpenAsync();
        // The two URLs differ only in host case and still count as duplicates; the ZIP has four
        // digits.
        var bad = PlayerSettings.Default with { FolderUrls = ["https://a.example/x", "https://A.example/x"], WeatherEnabled = true, WeatherZip = "9021" };

        var ex = await Assert.ThrowsAsync<SettingsValidationException>(() => rig.Services.Settings.SaveAsync(bad, Ct));

        // Both errors come back together, in this order.
        Assert.Equal(["Folder URLs must be distinct.", "Weather needs a five-digit US ZIP code."], ex.Errors);
        // Nothing is written when validation fails, so the stored settings still have no folders.
        Assert.Empty((await rig.Services.Settings.LoadAsync(Ct)).FolderUrls);
    }

    [Fact]
    public async Task TheMaintenancePinLocksOutAfterTheAllowedFailures()
    {
        await using var rig = await Rig.OpenAsync();
        var access = rig.Services.Maintenance;
        await access.SetPinAsync("2468", Ct);

        PinVerifyResult last = null!;
        // Exactly the allowed number of wrong entries; the last one triggers the lockout.
        for (var i = 0; i < MaintenanceAccess.MaxAttemptsBeforeLockout; i++)
        {
            last = await access.VerifyAsync("0000", Ct);
        }

        Assert.True(last.LockedOut);
        Assert.Equal(MaintenanceAccess.InitialLockout, last.RetryAfter);
        // While locked out, even the right PIN fails.
        Assert.False((await access.VerifyAsync("2468", Ct)).Success);
        // Advancing by exactly the initial lockout is enough for the next try to be checked.
        rig.Clock.Advance(MaintenanceAccess.InitialLockout);
        Assert.True((await access.VerifyAsync("2468", Ct)).Success);
    }

    [Fact]
    public async Task ClearingTheCacheKeepsTheDatabaseAndLogs()
    {
        await using var rig = await Rig.OpenAsync();
        var paths = rig.Services.Paths;
        var cached = Path.Combine(paths.CacheRoot, "assets", "old.png");
        File.Copy(Picture, cached);

        // A cache root set to the product folder itself must still spare the database and logs.
        var result = CacheMaintenance.ClearCachedContent(paths, PlayerSettings.Default with { CacheRoot = paths.Root });

        Assert.False(File.Exists(cached));
        Assert.True(File.Exists(paths.DatabasePath));
        // At least the planted picture is deleted and at least one file is protected.
        Assert.True(result.FilesDeleted >= 1);
        Assert.True(result.FilesProtected >= 1);
    }

    [Fact]
    public async Task ClearedPicturesComeBackOnTheNextSync()
    {
        await using var rig = await Rig.OpenAsync();
        var folder = Directory.CreateDirectory(rig.Dir.File("pictures")).FullName;
        File.Copy(Picture, Path.Combine(folder, "a.png"));
        File.Copy(Picture, Path.Combine(folder, "b.png"));
        await rig.Host.CompleteFirstSetupAsync(PlayerSettings.Default with { FolderUrls = [folder] }, Ct);
        await rig.Host.StartAsync(Ct);
        await rig.Host.Sync!.RunOnceNowAsync(Ct);

        // The pass after clearing has to restore both pictures, so every asset path exists again.
        CacheMaintenance.ClearCachedContent(rig.Services.Paths, rig.Host.Settings);
        await rig.Host.Sync.RunOnceNowAsync(Ct);

        var state = await rig.Host.BuildStateAsync(Ct);
        Assert.Equal(2, state.Revision!.Entries.Count);
        Assert.All(state.AssetPaths.Values, path => Assert.True(File.Exists(path)));
    }

    [Fact]
    public async Task SavedWeatherSettingsReachTheRunningPlayer()
    {
        // Serves two points lookups, each giving a forecast URL, and any forecast path with one
        // sunny period; other paths get null.
        var web = new FakeWebHandler(uri => uri.AbsolutePath switch
        {
            "/points/41.8858,-87.6181" => FakeWebHandler.Text("""{"properties":{"forecast":"https://api.weather.gov/gridpoints/LOT/1,1/forecast"}}"""),
            "/points/40.7484,-73.9967" => FakeWebHandler.Text("""{"properties":{"forecast":"https://api.weather.gov/gridpoints/OKX/2,2/forecast"}}"""),
            _ when uri.AbsolutePath.EndsWith("/forecast", StringComparison.Ordinal) => FakeWebHandler.Text("""
                {"properties":{"periods":[{"name":"Today","startTime":"2026-06-01T06:00:00-04:00","isDaytime":true,"temperature":75,"temperatureUnit":"F","shortForecast":"Sunny"}]}}
                """),
            _ => null,
        });
        await using var rig = await Rig.OpenAsync(web: web);
        var chicago = PlayerSettings.Default with { WeatherEnabled = true, WeatherZip = "60601" };
        await rig.Host.CompleteFirstSetupAsync(chicago, Ct);
        await rig.Host.StartAsync(Ct);
        Assert.Equal("Chicago, IL", (await WeatherAsync(rig)).Location.DisplayName);

        // Calling first setup again on the running host with a new ZIP applies it: the location
        // name changes at once, and the next forecast carries it.
        await rig.Host.CompleteFirstSetupAsync(chicago with { WeatherZip = "10001" }, Ct);

        Assert.Equal("New York, NY", rig.Host.WeatherLocationName);
        Assert.Equal("New York, NY", (await WeatherAsync(rig)).Location.DisplayName);
    }

    /// <summary>The forecast in the next built state, once the weather loop has fetched one.</summary>
    private static async Task<WeatherSnapshot> WeatherAsync(PlayerRig rig)
    {
        // The weather loop fetches in the background, so this polls up to 100 times, 50 ms apart,
        // about five seconds in all.
        for (var i = 0; i < 100; i++)
        {
            if ((await rig.Host.BuildStateAsync(Ct)).Weather is { } weather)
            {
                return weather;
            }
            await Task.Delay(50, Ct);
        }
        throw new TimeoutException("no forecast arrived");
    }

    [Fact]
    public async Task TheDiagnosticsReportRedactsFolderLinks()
    {
        await using var rig = await Rig.OpenAsync();
        var folder = Directory.CreateDirectory(rig.Dir.File("secret-user-folder")).FullName;
        // The query carries a resource key the report must drop, while the folder path itself
        // stays.
        var link = "https://drive.google.com/drive/folders/abc123?resourcekey=SECRETKEY&usp=sharing";
        await rig.Host.CompleteFirstSetupAsync(PlayerSettings.Default with { FolderUrls = [link, folder] }, Ct);
        await rig.Host.StartAsync(Ct);

        var report = await rig.Host.BuildDiagnosticsAsync(Ct);

        Assert.Contains("https://drive.google.com/drive/folders/abc123", report);
        Assert.DoesNotContain("SECRETKEY", report);
        // A local folder's path is left out of the report entirely.
        Assert.DoesNotContain("secret-user-folder", report);
    }

    [Fact]
    public void TermsAcceptanceIsRecordedAndDecidedPerVersion()
    {
        using var dir = new TempDir();
        var store = TermsAcceptanceStore.For(AppPaths.ForLocalAppData(dir.Path));
        var shown = 0;
        // Counts how often the terms are shown and always agrees.
        bool Agree() { shown++; return true; }

        // A declined prompt returns false and records nothing.
        Assert.False(TermsGate.EnsureAccepted(store, () => false, () => DateTimeOffset.UtcNow, "1.0", TermsOfUse.TermsVersion));
        Assert.Equal(TermsDecision.MustShow, store.Decide(TermsOfUse.TermsVersion));
        Assert.True(TermsGate.EnsureAccepted(store, Agree, () => DateTimeOffset.UtcNow, "1.0", TermsOfUse.TermsVersion));
        // The second call finds the stored acceptance and does not show the terms again.
        Assert.True(TermsGate.EnsureAccepted(store, Agree, () => DateTimeOffset.UtcNow, "1.0", TermsOfUse.TermsVersion));

        Assert.Equal(1, shown);
        // A fresh store over the same root reads Skip, so the acceptance was written to disk.
        Assert.Equal(TermsDecision.Skip, TermsAcceptanceStore.For(AppPaths.ForLocalAppData(dir.Path)).Decide(TermsOfUse.TermsVersion));
        // Any other terms version has to be shown again.
        Assert.Equal(TermsDecision.MustShow, store.Decide("2099-01-01"));
    }

    [Fact]
    public async Task TheActivationRequestCarriesASignedDeviceCode()
    {
        await using var rig = await Rig.OpenAsync();
        var identity = (SoftwareDeviceIdentity)rig.Services.Identity;
        // The trial this starts supplies the token the request code must carry.
        var trial = await rig.Host.CompleteFirstSetupAsync(PlayerSettings.Default, Ct);
        // Key requests that run while the device first enrolls all get the one enrolled key.
        var publicKeys = Task.WhenAll(Enumerable.Range(0, 8).Select(_ => Task.Run(() => identity.GetPublicKeyBase64UrlAsync(Ct))));
        var device = await identity.EnrollAsync(Ct);
        // All eight concurrent requests and the enrolment end up with the same key.
        var publicKey = Assert.Single((await publicKeys).Distinct());
        Assert.True(Base64Url.TryDecode(publicKey, out var subjectPublicKeyInfo));
        // The thumbprint is the base64url SHA-256 of the decoded SubjectPublicKeyInfo bytes.
        Assert.Equal(device.DevicePublicKeyThumbprint, Base64Url.Encode(System.Security.Cryptography.SHA256.HashData(subjectPublicKeyInfo)));

        var code = await ActivationRequestText.BuildRequestCodeAsync(
            identity, publicKey, device, trial.State.TrialTokenId, Ct);
        var draft = ActivationRequestText.Create(code, "owner@shop.example", "ORD-7");

        // The code decodes, its signature verifies and it carries the trial token.
        Assert.True(ActivationRequestCodec.TryDecode(code, out var envelope));
        Assert.True(ActivationRequestCodec.VerifySignature(envelope!));
        Assert.Equal(trial.State.TrialTokenId, envelope!.TrialTokenId);
        // The draft's mailto URI percent-encodes the @ of the support address.
        Assert.StartsWith("mailto:support%40vendor.example?subject=", draft.MailtoUri);
        Assert.Contains(code, draft.Body);
        Assert.Contains("owner@shop.example", draft.Body);
    }

    [Fact]
    public void ExifOrientationsMirrorFirstThenTurnClockwise()
    {
        // Tag 1 is no change; 6 turns 90 degrees without mirroring; 5 mirrors and then turns 270;
        // 4 mirrors and then turns 180.
        Assert.True(ExifOrientationRules.FromExifTag(1).IsIdentity);
        Assert.Equal(new ImageOrientation(90, false), ExifOrientationRules.FromExifTag(6));
        Assert.Equal(new ImageOrientation(270, true), ExifOrientationRules.FromExifTag(5));
        Assert.Equal(new ImageOrientation(180, true), ExifOrientationRules.FromExifTag(4));
        // A tag outside the standard 1 to 8 range yields the shared Identity instance itself.
        Assert.Same(ExifOrientationRules.Identity, ExifOrientationRules.FromExifTag(9));
    }
}
