/*
 * Keeps a device's software ECDSA P-256 signing key in a PEM file, with a JSON enrollment record
 * beside it, and uses them to enroll, sign and re-check hardware anchors. Enrollment returns any
 * readable record unchanged; otherwise it reads identity components, loads or creates the key, and
 * stores a snapshot plus hashed SMBIOS UUID and MAC anchors. Verification hashes the live
 * components the same way and compares them with the stored hashes. Signing and public key export
 * load the key from disk on each call and dispose it afterwards. One semaphore serializes
 * enrollment and another serializes key loading or creation.
 */
using System.Security.Cryptography;

using Signage.Core.Contracts;
using Signage.Core.Licensing;
using Signage.Core.Models;

namespace Signage.Core.Identity;

/// <summary>Software ECDSA P-256 identity with hostname-agnostic recovery anchors.</summary>
public sealed class SoftwareDeviceIdentity : IDeviceIdentity
{
    /// <summary>
    /// Both enrollment and verification pass this kind to HashAnchor, so changing it would stop
    /// every stored MAC hash from matching.
    /// </summary>
    private const string MacAnchorKind = "mac";
    private readonly string _privateKeyPath;
    private readonly string _enrollmentPath;
    private readonly IIdentityComponentSource _componentSource;
    private readonly IClock _clock;
    /// <summary>
    /// Only EnrollAsync takes this gate, and it takes it before the key gate. That keeps the order
    /// of the two gates fixed, so they cannot deadlock each other.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly SemaphoreSlim _keyGate = new(1, 1);

    /// <summary>Initializes a new <see cref="SoftwareDeviceIdentity" /> instance.</summary>
    /// <param name="privateKeyPath">The private key path.</param>
    /// <param name="componentSource">The component source.</param>
    /// <param name="clock">The clock.</param>
    /// <param name="enrollmentPath">The enrollment path.</param>
    public SoftwareDeviceIdentity(
        string privateKeyPath, IIdentityComponentSource componentSource, IClock clock, string? enrollmentPath = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(privateKeyPath);
        ArgumentNullException.ThrowIfNull(componentSource);
        ArgumentNullException.ThrowIfNull(clock);
        _privateKeyPath = privateKeyPath;
        // With no explicit path, "device.pem" gives "device.pem.enrollment.json" in the same
        // directory.
        _enrollmentPath = enrollmentPath ?? privateKeyPath + ".enrollment.json";
        _componentSource = componentSource;
        _clock = clock;
    }

    /// <summary>Computes the compute thumbprint.</summary>
    /// <param name="key">The key.</param>
    /// <returns>The computed value.</returns>
    public static string ComputeThumbprint(ECDsa key)
    {
        ArgumentNullException.ThrowIfNull(key);
        // The hash covers only the public key, so the same key always yields the same thumbprint.
        return Base64Url.Encode(SHA256.HashData(key.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>Gets the asynchronous enrollment.</summary>
    /// <param name="ct">The cancellation token.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task<DeviceIdentitySnapshot?> GetEnrollmentAsync(CancellationToken ct)
        => (await ReadEnrollmentAsync(ct).ConfigureAwait(false))?.Snapshot;

    /// <summary>Performs the asynchronous enroll.</summary>
    /// <param name="ct">The cancellation token.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task<DeviceIdentitySnapshot> EnrollAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A readable record returns early, so a repeated call neither reads components nor
            // touches the key.
            var existing = await ReadEnrollmentAsync(ct).ConfigureAwait(false);
            if (existing is not null)
            {
                return existing.Snapshot;
            }

            var components = await _componentSource.GetComponentsAsync(ct).ConfigureAwait(false);
            using var key = await LoadOrCreateKeyAsync(ct).ConfigureAwait(false);
            // TpmBacked is false because the key lives in a file; the timestamp comes from the
            // injected clock so tests can fix it.
            var snapshot = new DeviceIdentitySnapshot(
                FingerprintAlgorithmV1.Version, ComputeThumbprint(key), FingerprintAlgorithmV1.Compute(components), false, _clock.UtcNow);
            // The UUID and MACs are stored only as hashes. MACs are normalized first so the same
            // adapters hash the same way at enrollment and at verification.
            var record = new EnrollmentRecord(
                snapshot,
                FingerprintAlgorithmV1.HashUuid(components.SmbiosSystemUuid),
                [.. FingerprintAlgorithmV1.NormalizeMacs(components.PhysicalMacAddresses).Select(m => FingerprintAlgorithmV1.HashAnchor(MacAnchorKind, m))]);
            // The key file already exists at this point, because LoadOrCreateKeyAsync writes it
            // before returning.
            await WriteEnrollmentAsync(record, ct).ConfigureAwait(false);
            return snapshot;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Performs the asynchronous verify anchors still match.</summary>
    /// <param name="ct">The cancellation token.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task<bool> VerifyAnchorsStillMatchAsync(CancellationToken ct)
    {
        var record = await ReadEnrollmentAsync(ct).ConfigureAwait(false);
        // A missing key file fails the check even when the record is present, and an unreadable
        // record counts as missing.
        if (record is null || !File.Exists(_privateKeyPath))
        {
            return false;
        }

        var components = await _componentSource.GetComponentsAsync(ct).ConfigureAwait(false);
        // The UUID hash must match exactly; any UUID change fails the check before the MACs are
        // looked at.
        if (!string.Equals(FingerprintAlgorithmV1.HashUuid(components.SmbiosSystemUuid), record.UuidHash, StringComparison.Ordinal))
        {
            return false;
        }

        var liveMacHashes = FingerprintAlgorithmV1.NormalizeMacs(components.PhysicalMacAddresses)
            .Select(m => FingerprintAlgorithmV1.HashAnchor(MacAnchorKind, m))
            .ToHashSet(StringComparer.Ordinal);
        // If either side has no MACs, the UUID match alone decides.
        if (liveMacHashes.Count == 0 || record.MacHashes.Count == 0)
        {
            return true;
        }

        // One shared MAC is enough. For example, stored {a, b} and live {b, c} returns true.
        return record.MacHashes.Any(liveMacHashes.Contains);
    }

    /// <summary>Performs the asynchronous sign.</summary>
    /// <param name="canonicalBytes">The canonical bytes.</param>
    /// <param name="ct">The ct.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task<byte[]> SignAsync(ReadOnlyMemory<byte> canonicalBytes, CancellationToken ct)
    {
        // This creates and saves a key if none exists. The signature is the fixed-length r||s form
        // (64 bytes on P-256), not DER.
        using var key = await LoadOrCreateKeyAsync(ct).ConfigureAwait(false);
        return key.SignData(canonicalBytes.Span, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    /// <summary>Performs the asynchronous get public key base64 url.</summary>
    /// <param name="ct">The ct.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task<string> GetPublicKeyBase64UrlAsync(CancellationToken ct)
    {
        using var key = await LoadOrCreateKeyAsync(ct).ConfigureAwait(false);
        // This returns the encoded SubjectPublicKeyInfo itself, whereas ComputeThumbprint returns
        // its SHA-256 hash.
        return Base64Url.Encode(key.ExportSubjectPublicKeyInfo());
    }

    /// <summary>
    /// The caller owns the returned key and must dispose it. If the load or create fails, the key
    /// is disposed here before the exception is rethrown. The key gate lets one call at a time
    /// load or create, so concurrent first calls all get the one key that is written.
    /// </summary>
    private async Task<ECDsa> LoadOrCreateKeyAsync(CancellationToken ct)
    {
        // The wait comes before the key is created, so a cancellation here leaves nothing to
        // dispose.
        await _keyGate.WaitAsync(ct).ConfigureAwait(false);
        // Creating with a named curve generates a fresh key pair. It is replaced by the import
        // when a key file exists, and written out when none does.
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        try
        {
            if (File.Exists(_privateKeyPath))
            {
                key.ImportFromPem((await File.ReadAllTextAsync(_privateKeyPath, ct).ConfigureAwait(false)).AsSpan());
                return key;
            }

            var directory = Path.GetDirectoryName(_privateKeyPath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The PKCS#8 PEM written here is the format ImportFromPem reads back on later calls.
            await File.WriteAllTextAsync(_privateKeyPath, key.ExportPkcs8PrivateKeyPem(), ct).ConfigureAwait(false);
            if (!OperatingSystem.IsWindows())
            {
                // Limits the file to owner read and write on platforms with Unix file modes.
                File.SetUnixFileMode(_privateKeyPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }

            return key;
        }
        catch
        {
            key.Dispose();
            throw;
        }
        finally
        {
            // The gate is released on success too; the caller keeps the key after the gate is
            // free.
            _keyGate.Release();
        }
    }

    private async Task<EnrollmentRecord?> ReadEnrollmentAsync(CancellationToken ct)
    {
        if (!File.Exists(_enrollmentPath))
        {
            return null;
        }

        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(await File.ReadAllBytesAsync(_enrollmentPath, ct).ConfigureAwait(false));
            var root = document.RootElement;
            var macHashes = new List<string>();
            // Every property is required. A missing one throws KeyNotFoundException and the method
            // returns null.
            foreach (var element in root.GetProperty("macHashes").EnumerateArray())
            {
                macHashes.Add(element.GetString()!);
            }

            var snapshot = new DeviceIdentitySnapshot(
                root.GetProperty("algorithmVersion").GetInt32(),
                root.GetProperty("devicePublicKeyThumbprint").GetString()!,
                root.GetProperty("enrollmentFingerprintHash").GetString()!,
                root.GetProperty("tpmBacked").GetBoolean(),
                LicenseJson.ParseTimestamp(root.GetProperty("enrolledUtc").GetString()!));
            return new EnrollmentRecord(snapshot, root.GetProperty("uuidHash").GetString()!, macHashes);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
        catch (KeyNotFoundException)
        {
            return null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private async Task WriteEnrollmentAsync(EnrollmentRecord record, CancellationToken ct)
    {
        using var buffer = new MemoryStream();
        // The writer sits in its own using block so it is flushed into the buffer before ToArray
        // reads it; without that, the file could be written empty or cut short.
        using (var writer = new System.Text.Json.Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            // These property names must stay in step with the names ReadEnrollmentAsync reads.
            writer.WriteNumber("algorithmVersion", record.Snapshot.AlgorithmVersion);
            writer.WriteString("devicePublicKeyThumbprint", record.Snapshot.DevicePublicKeyThumbprint);
            writer.WriteString("enrollmentFingerprintHash", record.Snapshot.EnrollmentFingerprintHash);
            writer.WriteBoolean("tpmBacked", record.Snapshot.TpmBacked);
            writer.WriteString("enrolledUtc", LicenseJson.FormatTimestamp(record.Snapshot.EnrolledUtc));
            writer.WriteString("uuidHash", record.UuidHash);
            writer.WriteStartArray("macHashes");
            foreach (var hash in record.MacHashes)
            {
                writer.WriteStringValue(hash);
            }

            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        var directory = Path.GetDirectoryName(_enrollmentPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The record is written in a single call that replaces any existing file.
        await File.WriteAllBytesAsync(_enrollmentPath, buffer.ToArray(), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Pairs the public snapshot with the anchor hashes that only this class reads.
    /// </summary>
    private sealed record EnrollmentRecord(DeviceIdentitySnapshot Snapshot, string UuidHash, IReadOnlyList<string> MacHashes);
}
