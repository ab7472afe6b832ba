/*
 * Checks the licence code against a throwaway signing issuer, a settable clock and files in a
 * temporary folder. A signed licence must verify, and each kind of fault must be refused with its
 * own reason. A trial must start, run out and notice the clock going back. A beacon must be saved
 * when accepted, refused when it is older than the saved one, and must revoke the licence when it
 * names that licence's id. Verifiers trust only the test issuer's keys; the production keys are
 * checked only for a matching key id.
 */
using Signage.Core.Contracts;
using Signage.Core.Identity;
using Signage.Core.Licensing;
using Signage.Core.Models;
using Signage.Storage.Sqlite;
using Xunit;

namespace Signage.Tests;

/// <summary>
/// Each test gets its own temporary folder, clock and issuer, since xUnit makes a new instance per
/// test; Dispose releases the issuer before the folder.
/// </summary>
public sealed class CoreLicensingTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly TestClock _clock = new();
    private readonly TestIssuer _issuer = new();

    /// <summary>
    /// Licences are signed for this snapshot's thumbprint; a device mismatch is made by changing
    /// only that thumbprint with a with expression.
    /// </summary>
    private static readonly DeviceIdentitySnapshot Device =
        new(1, "device-thumbprint", "device-fingerprint", false, DateTimeOffset.UnixEpoch);

    public void Dispose()
    {
        _issuer.Dispose();
        _dir.Dispose();
    }

    /// <summary>
    /// Builds a verifier that knows only the test issuer's keys and product id and reads time from
    /// _clock, so expiry and rollback follow the test's clock.
    /// </summary>
    private JwsLicenseVerifier Verifier() => new(_issuer.Keys, TestIssuer.ProductId, _clock);

    [Fact]
    public void GoodLicenseVerifiesAndEachFaultIsRefusedWithItsReason()
    {
        var verifier = Verifier();
        var good = _issuer.SignLicense(_issuer.Payload(Device, _clock.UtcNow));
        Assert.True(verifier.Verify(good, Device).Valid);

        // The signed text is wrapped, so it is unwrapped into its three dot-separated parts;
        // keeping header and payload but putting base64url of 64 zero bytes as the signature must
        // be reported as a bad signature, not as unreadable input.
        var segments = LicenseArmor.Unwrap(good).Split('.');
        var tampered = segments[0] + "." + segments[1] + "." + Base64Url.Encode(new byte[64]);
        Assert.Equal(LicenseVerifyFailure.BadSignature, verifier.Verify(tampered, Device).Failure);
        // Signing under a key id the verifier does not hold must be reported as an unknown key
        // rather than as a bad signature.
        Assert.Equal(LicenseVerifyFailure.UnknownKeyId,
            verifier.Verify(_issuer.SignLicense(_issuer.Payload(Device, _clock.UtcNow), keyId: "other"), Device).Failure);
        Assert.Equal(LicenseVerifyFailure.DeviceMismatch,
            verifier.Verify(good, Device with { DevicePublicKeyThumbprint = "another-device" }).Failure);
        // An expiry just one second before now is enough to count as expired.
        Assert.Equal(LicenseVerifyFailure.Expired,
            verifier.Verify(_issuer.SignLicense(_issuer.Payload(Device, _clock.UtcNow, expires: _clock.UtcNow.AddSeconds(-1))), Device).Failure);
        Assert.Equal(LicenseVerifyFailure.WrongProduct,
            verifier.Verify(_issuer.SignLicense(_issuer.Payload(Device, _clock.UtcNow, productId: "other-product")), Device).Failure);
        // Text that is not a licence at all only has to be invalid; no particular reason is
        // asserted.
        Assert.False(verifier.Verify("not.a-licence.at all", Device).Valid);
    }

    [Fact]
    public void ProductionKeyIdMatchesItsPublicKey()
    {
        // Base64Url must refuse the standard alphabet's '+' and '/' and round-trip 0xfb 0xff,
        // whose standard encoding is "+/8", so the url-safe characters are the ones exercised.
        Assert.True(ProductionIssuerKeys.KeyIdMatchesPublicKey());
        Assert.False(Base64Url.TryDecode("a+b/", out _));
        Assert.True(Base64Url.TryDecode(Base64Url.Encode(new byte[] { 0xfb, 0xff }), out var bytes));
        Assert.Equal(new byte[] { 0xfb, 0xff }, bytes);
    }

    /// <summary>
    /// Creates the SQLite store and its tables, then enrolls a software device identity, both under
    /// the temporary folder; the one store object is later passed for two policy parameters.
    /// </summary>
    private async Task<(SqliteLicenseStore Store, SoftwareDeviceIdentity Identity)> StoresAsync()
    {
        var store = new SqliteLicenseStore(_dir.File("player.db"), _clock);
        await store.EnsureCreatedAsync(default);
        var identity = new SoftwareDeviceIdentity(_dir.File("device.pem"), new FixedComponents(), _clock);
        await identity.EnrollAsync(default);
        return (store, identity);
    }

    [Fact]
    public async Task TrialStartsRunsOutAndFlagsAClockRollback()
    {
        var (store, identity) = await StoresAsync();
        var policy = new TrialPolicy(_clock, store, store, Verifier(), identity);

        // Before any trial is started, evaluation must already report expired.
        var before = await policy.EvaluateAsync(default);
        Assert.True(before.IsExpired);

        await policy.StartTrialAsync(Guid.NewGuid(), _clock.UtcNow, provisionedOnline: false, default);
        var running = await policy.EvaluateAsync(default);
        Assert.False(running.IsExpired);
        Assert.False(running.IsLicensed);

        // Setting the clock one hour behind the time the trial started must flag a suspected
        // rollback.
        _clock.UtcNow -= TimeSpan.FromHours(1);
        Assert.True((await policy.EvaluateAsync(default)).ClockRollbackSuspected);

        // The clock ends 7 days 23 hours after the trial started (one hour back, then eight days
        // on), and the trial must read as expired there.
        _clock.Advance(TimeSpan.FromDays(8));
        Assert.True((await policy.EvaluateAsync(default)).IsExpired);
    }

    [Fact]
    public async Task BeaconIsSavedWhenAcceptedAndAnOlderOneIsRefused()
    {
        var (store, identity) = await StoresAsync();
        // The check needs a licence for the enrolled device, so one is signed for its enrollment
        // record and saved through the store's ILicenseStateStore interface.
        var device = (await identity.GetEnrollmentAsync(default))!;
        var payload = _issuer.Payload(device, _clock.UtcNow);
        await ((ILicenseStateStore)store).SetAsync(new StoredLicense(payload, _issuer.SignLicense(payload), _clock.UtcNow), default);
        // The client returns whatever beacon the test last put in Next, so each check below sees
        // the answer scripted just before it.
        var client = new QueuedBeaconClient();
        var beaconStore = new FileBeaconStateStore(_dir.File("beacon-state.json"));
        var checker = new BeaconChecker(client, _issuer.Keys, beaconStore, store, Verifier(), identity, _clock);

        client.Next = _issuer.SignBeacon(_clock.UtcNow);
        Assert.Equal(BeaconOutcome.Accepted, (await checker.CheckAsync(default)).Outcome);
        // The issue time of an accepted beacon must be what the beacon store then holds.
        Assert.Equal(_clock.UtcNow, (await beaconStore.GetAsync(default))!.IssuedAtUtc);

        // A beacon issued a day before the saved one must be rejected as a rollback.
        client.Next = _issuer.SignBeacon(_clock.UtcNow.AddDays(-1));
        var rollback = await checker.CheckAsync(default);
        Assert.Equal((BeaconOutcome.Rejected, BeaconFailure.Rollback), (rollback.Outcome, rollback.Failure));

        // A newer beacon that names this licence's id must revoke it, and a policy that also reads
        // the beacon store must then no longer report the device as licensed.
        client.Next = _issuer.SignBeacon(_clock.UtcNow.AddMinutes(1), payload.LicenseId);
        Assert.Equal(BeaconOutcome.Revoked, (await checker.CheckAsync(default)).Outcome);
        var policy = new TrialPolicy(_clock, store, store, Verifier(), identity, beaconStore);
        Assert.False((await policy.EvaluateAsync(default)).IsLicensed);
    }

    /// <summary>
    /// Every fetch returns the current Next text, which starts empty, until the test changes it.
    /// </summary>
    private sealed class QueuedBeaconClient : IBeaconClient
    {
        public string Next { get; set; } = "";
        public Task<string> FetchAsync(CancellationToken ct) => Task.FromResult(Next);
    }
}
