using System.Security.Cryptography;
using System.Text;
using Signage.Core.Contracts;
using Signage.Core.Identity;
using Signage.Core.Licensing;
using Signage.Core.Models;
using Signage.Player;

namespace Signage.Tests;

/// <summary>A clock the test moves by hand.</summary>
public sealed class TestClock : IClock
{
    public DateTimeOffset UtcNow { get; set; } = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);
    public TimeSpan MonotonicElapsed { get; set; } = TimeSpan.FromHours(1);

    public void Advance(TimeSpan by)
    {
        UtcNow += by;
        MonotonicElapsed += by;
    }
}

/// <summary>A temporary folder removed when the test ends.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("signage-test-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

/// <summary>AppServices and a PlayerHost as CreateAsync joins them on a temporary root, with a software identity and a test clock.</summary>
public sealed class PlayerRig : IAsyncDisposable
{
    public TempDir Dir { get; } = new();
    public TestClock Clock { get; } = new();
    public AppServices Services { get; private set; } = null!;
    public PlayerHost Host { get; private set; } = null!;

    /// <summary>Opens the services with the caller's validator, issuer keys, beacon client and web handler; the host's loops wait forever unless told otherwise.</summary>
    public static async Task<PlayerRig> OpenAsync(
        IMediaValidator validator, TrustedIssuerKeys? issuerKeys = null, IBeaconClient? beaconClient = null, bool loopsWaitForever = true,
        HttpMessageHandler? web = null)
    {
        var rig = new PlayerRig();
        var paths = AppPaths.ForLocalAppData(rig.Dir.File("state"));
        rig.Services = await AppServices.CreateAsync(paths, rig.Clock,
            new SoftwareDeviceIdentity(paths.DeviceKeyPath, new FixedComponents(), rig.Clock),
            validator, () => web is null ? new HttpClient() : new HttpClient(web, disposeHandler: false), issuerKeys, beaconClient: beaconClient);
        // Unless told otherwise the background loops wait forever, so only the test's own calls sync.
        rig.Host = loopsWaitForever
            ? new PlayerHost(rig.Services, delay: (_, ct) => Task.Delay(Timeout.Infinite, ct))
            : new PlayerHost(rig.Services);
        return rig;
    }

    public async ValueTask DisposeAsync()
    {
        await Host.DisposeAsync();
        await Services.DisposeAsync();
        Dir.Dispose();
    }
}

/// <summary>Fixed hardware components, so a software identity can enrol in a test.</summary>
public sealed class FixedComponents : IIdentityComponentSource
{
    public Task<IdentityComponents> GetComponentsAsync(CancellationToken ct)
        => Task.FromResult(new IdentityComponents(["02:00:00:00:00:01"], "4C4C4544-0000-1000-8000-000000000001", "test-product"));
}

/// <summary>A test issuer: its own P-256 key, handed in as the trusted keys, signing licences and beacons.</summary>
public sealed class TestIssuer : IDisposable
{
    public const string ProductId = "obrania-signage-player";

    public ECDsa Key { get; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public string KeyId { get; } = "test-issuer";
    public TrustedIssuerKeys Keys => new(new Dictionary<string, ECDsa> { [KeyId] = Key });

    public LicensePayload Payload(DeviceIdentitySnapshot device, DateTimeOffset issued, DateTimeOffset? expires = null, string productId = ProductId)
        => new("1", Guid.NewGuid(), productId, 1, Guid.NewGuid(), device.DevicePublicKeyThumbprint,
            device.EnrollmentFingerprintHash, 1, issued, expires is null ? LicenseType.Perpetual : LicenseType.Trial, expires, issued.AddYears(1));

    public string SignLicense(LicensePayload payload, string? keyId = null)
        => LicenseArmor.Wrap(Sign(LicenseJson.WriteHeader(keyId ?? KeyId), LicenseJson.WritePayload(payload)));

    public string SignBeacon(DateTimeOffset issued, params Guid[] revoked)
    {
        var payload = "{\"issuedAtUtc\":\"" + LicenseJson.FormatTimestamp(issued) + "\",\"revokedLicenseIds\":["
            + string.Join(",", revoked.Select(id => "\"" + id + "\"")) + "]}";
        return Sign(LicenseJson.WriteHeader(KeyId, "BEACON"), Encoding.UTF8.GetBytes(payload));
    }

    private string Sign(byte[] header, byte[] payload)
    {
        var input = Base64Url.Encode(header) + "." + Base64Url.Encode(payload);
        var signature = Key.SignData(Encoding.ASCII.GetBytes(input), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return input + "." + Base64Url.Encode(signature);
    }

    public void Dispose() => Key.Dispose();
}
