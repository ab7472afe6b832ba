using System.Globalization;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Signage.Core.Contracts;
using Signage.Core.Identity;
using Signage.Core.Licensing;
using Signage.Core.Models;

namespace Signage.Windows.Identity;

/// <summary>
/// The device identity proof, backed by a (preferably TPM-bound) ECDSA P-256 key.
///
/// The key is non-exportable and the export policy is set at creation, so it can only
/// be used through its provider.
///
/// The Microsoft Platform Crypto Provider is the TPM's CNG provider. When the key cannot
/// be created there, this falls back to the Software Key Storage Provider, which gives
/// the same P-256 signatures without binding the key to this machine.
///
/// The enrollment file stores the snapshot together with hashes of the platform anchors
/// (SMBIOS UUID and physical MAC addresses) so they can be checked again later.
/// </summary>
public sealed class CngDeviceIdentity : IDeviceIdentity
{
    public const string KeyName = "AdaptiveSolo.DeviceKey";
    public const string PlatformProviderName = "Microsoft Platform Crypto Provider";
    public const string SoftwareProviderName = "Microsoft Software Key Storage Provider";

    private const string MacAnchorKind = "mac";

    private const string ExportPolicyPropertyName = "Export Policy";

    /// No export in any form. The key is then usable only through its provider.
    private const int NoExportAllowed = 0;

    private readonly string _enrollmentPath;
    private readonly IIdentityComponentSource _componentSource;
    private readonly IClock _clock;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public CngDeviceIdentity(string enrollmentPath, IIdentityComponentSource componentSource, IClock clock)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(enrollmentPath);
        ArgumentNullException.ThrowIfNull(componentSource);
        ArgumentNullException.ThrowIfNull(clock);

        _enrollmentPath = enrollmentPath;
        _componentSource = componentSource;
        _clock = clock;
    }

    public async Task<DeviceIdentitySnapshot?> GetEnrollmentAsync(CancellationToken ct)
    {
        return (await ReadEnrollmentAsync(ct).ConfigureAwait(false))?.Snapshot;
    }

    public async Task<DeviceIdentitySnapshot> EnrollAsync(CancellationToken ct)
    {
        // The gate makes the read-then-create sequence atomic within this instance, so two
        // concurrent calls cannot both see no enrollment and write two records. Reads and
        // verification do not take it.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // An existing enrollment is returned unchanged, so a second call neither refreshes the
            // anchors nor resets EnrolledUtc.
            var existing = await ReadEnrollmentAsync(ct).ConfigureAwait(false);
            if (existing is not null)
            {
                return existing.Snapshot;
            }

            var components = await _componentSource.GetComponentsAsync(ct).ConfigureAwait(false);

            // Opening before creating means an enrolled key is reused; the thumbprint below only
            // changes if the persisted key is gone.
            using var key = OpenOrCreateKey(out var tpmBacked);
            using var ecdsa = new ECDsaCng(key);

            var publicKey = ecdsa.ExportSubjectPublicKeyInfo();
            // The thumbprint is SHA-256 over the DER SubjectPublicKeyInfo, so 32 hash bytes become
            // a 43-character unpadded Base64Url string.
            var thumbprint = Base64Url.Encode(SHA256.HashData(publicKey));

            var snapshot = new DeviceIdentitySnapshot(
                AlgorithmVersion: FingerprintAlgorithmV1.Version,
                DevicePublicKeyThumbprint: thumbprint,
                EnrollmentFingerprintHash: FingerprintAlgorithmV1.Compute(components),
                TpmBacked: tpmBacked,
                EnrolledUtc: _clock.UtcNow);

            // The anchor hashes are stored beside the snapshot so later checks can
            // compare them against the current hardware.
            var record = new EnrollmentRecord(
                snapshot,
                FingerprintAlgorithmV1.HashUuid(components.SmbiosSystemUuid),
                [.. FingerprintAlgorithmV1
                    .NormalizeMacs(components.PhysicalMacAddresses)
                    .Select(m => FingerprintAlgorithmV1.HashAnchor(MacAnchorKind, m))]);

            await WriteEnrollmentAsync(record, ct).ConfigureAwait(false);

            return snapshot;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<bool> VerifyAnchorsStillMatchAsync(CancellationToken ct)
    {
        var record = await ReadEnrollmentAsync(ct).ConfigureAwait(false);
        // A record whose key has vanished from both providers cannot sign for the enrolled
        // thumbprint, so it counts as a mismatch before any hardware is read.
        if (record is null || !KeyExists())
        {
            return false;
        }

        var components = await _componentSource.GetComponentsAsync(ct).ConfigureAwait(false);

        // An empty UUID on both sides hashes the same and passes; the comparison is ordinal
        // because both values are hashes.
        if (!string.Equals(FingerprintAlgorithmV1.HashUuid(components.SmbiosSystemUuid), record.UuidHash, StringComparison.Ordinal))
        {
            return false;
        }

        var current = FingerprintAlgorithmV1.NormalizeMacs(components.PhysicalMacAddresses)
            .Select(m => FingerprintAlgorithmV1.HashAnchor(MacAnchorKind, m))
            .ToHashSet(StringComparer.Ordinal);

        // When either side has no MAC to compare, the UUID match decides; otherwise the
        // MAC sets must overlap.
        if (current.Count == 0 || record.MacHashes.Count == 0)
        {
            return true;
        }

        // One surviving adapter is enough, so replacing or adding a NIC keeps the identity as long
        // as any enrolled MAC remains.
        return record.MacHashes.Any(current.Contains);
    }

    public Task<byte[]> SignAsync(ReadOnlyMemory<byte> canonicalBytes, CancellationToken ct)
    {
        // Cancellation is only checked up front; the CNG signing call itself cannot be
        // interrupted.
        ct.ThrowIfCancellationRequested();

        // Signing on a machine with no key creates a fresh one, whose thumbprint will not match
        // any stored enrollment.
        using var key = OpenOrCreateKey(out _);
        using var ecdsa = new ECDsaCng(key);

        // IEEE P1363 raw r||s, 32 bytes each.
        var signature = ecdsa.SignData(
            canonicalBytes.Span,
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

        return Task.FromResult(signature);
    }

    public Task<string> GetPublicKeyBase64UrlAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        using var key = OpenOrCreateKey(out _);
        using var ecdsa = new ECDsaCng(key);

        return Task.FromResult(Base64Url.Encode(ecdsa.ExportSubjectPublicKeyInfo()));
    }

    public static bool KeyExists()
    {
        return ExistsIn(new CngProvider(PlatformProviderName)) ||
               CngKey.Exists(KeyName, new CngProvider(SoftwareProviderName));
    }

    /// <summary>
    /// Whether the key exists in <paramref name="provider"/>. A provider that cannot be opened,
    /// such as the platform provider on a machine without a usable TPM, holds no key.
    /// </summary>
    private static bool ExistsIn(CngProvider provider)
    {
        try
        {
            return CngKey.Exists(KeyName, provider);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    private static CngKey OpenOrCreateKey(out bool tpmBacked)
    {
        var platform = new CngProvider(PlatformProviderName);
        // The platform provider is checked first, so if the same name exists in both providers the
        // TPM key wins.
        if (ExistsIn(platform))
        {
            tpmBacked = true;
            return CngKey.Open(KeyName, platform);
        }

        var software = new CngProvider(SoftwareProviderName);
        if (CngKey.Exists(KeyName, software))
        {
            // An existing software key is opened as software rather than re-created, so
            // an enrolled key's identity does not change.
            tpmBacked = false;
            return CngKey.Open(KeyName, software);
        }

        try
        {
            var key = Create(platform);
            tpmBacked = true;
            return key;
        }
        catch (Exception ex) when (ex is CryptographicException or PlatformNotSupportedException)
        {
            var key = Create(software);
            tpmBacked = false;
            return key;
        }
    }

    private static CngKey Create(CngProvider provider)
    {
        var parameters = new CngKeyCreationParameters
        {
            Provider = provider,
            KeyCreationOptions = CngKeyCreationOptions.None,
            KeyUsage = CngKeyUsages.Signing,
        };

        // The export policy must be in the creation parameters with Persist, because it is fixed
        // when the key is finalized and cannot be tightened afterwards.
        parameters.Parameters.Add(new CngProperty(
            ExportPolicyPropertyName,
            BitConverter.GetBytes(NoExportAllowed),
            CngPropertyOptions.Persist));

        // Without OverwriteExistingKey, creation fails if the name already exists, which
        // OpenOrCreateKey avoids by checking both providers first.
        return CngKey.Create(CngAlgorithm.ECDsaP256, KeyName, parameters);
    }

    private async Task<EnrollmentRecord?> ReadEnrollmentAsync(CancellationToken ct)
    {
        // A missing file means not enrolled; other I/O errors from the read below are not caught
        // and reach the caller.
        if (!File.Exists(_enrollmentPath))
        {
            return null;
        }

        try
        {
            var bytes = await File.ReadAllBytesAsync(_enrollmentPath, ct).ConfigureAwait(false);
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;

            var mac = new List<string>();
            foreach (var entry in root.GetProperty("macHashes").EnumerateArray())
            {
                // A null array entry yields a null string here; only a non-string entry throws
                // InvalidOperationException and is treated as corrupt.
                mac.Add(entry.GetString()!);
            }

            var snapshot = new DeviceIdentitySnapshot(
                AlgorithmVersion: root.GetProperty("algorithmVersion").GetInt32(),
                DevicePublicKeyThumbprint: root.GetProperty("devicePublicKeyThumbprint").GetString()!,
                EnrollmentFingerprintHash: root.GetProperty("enrollmentFingerprintHash").GetString()!,
                TpmBacked: root.GetProperty("tpmBacked").GetBoolean(),
                EnrolledUtc: DateTimeOffset.Parse(
                    root.GetProperty("enrolledUtc").GetString()!,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind));

            return new EnrollmentRecord(
                snapshot,
                root.GetProperty("uuidHash").GetString()!,
                mac);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or FormatException or InvalidOperationException)
        {
            // A corrupt enrollment file is treated as no enrollment: the device then
            // cannot attest and has to re-enrol rather than presenting a broken proof.
            return null;
        }
    }

    private async Task WriteEnrollmentAsync(EnrollmentRecord record, CancellationToken ct)
    {
        using var buffer = new MemoryStream();
        // The writer must be disposed, which flushes it, before buffer.ToArray() is read, or the
        // bytes may be incomplete.
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteNumber("algorithmVersion", record.Snapshot.AlgorithmVersion);
            writer.WriteString("devicePublicKeyThumbprint", record.Snapshot.DevicePublicKeyThumbprint);
            writer.WriteString("enrollmentFingerprintHash", record.Snapshot.EnrollmentFingerprintHash);
            writer.WriteBoolean("tpmBacked", record.Snapshot.TpmBacked);
            writer.WriteString("enrolledUtc", record.Snapshot.EnrolledUtc.ToString("O", CultureInfo.InvariantCulture));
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
            // A bare file name has no directory part, so creation is skipped and the file lands in
            // the current directory.
            Directory.CreateDirectory(directory);
        }

        // The file is written in place, so an interruption can leave a partial file that the
        // reader then treats as no enrollment.
        await File.WriteAllBytesAsync(_enrollmentPath, buffer.ToArray(), ct).ConfigureAwait(false);
    }

    /// The hardware anchors are stored hashed: the enrollment file is not secret,
    /// but there is no reason to scatter raw serial numbers around on disk.
    private sealed record EnrollmentRecord(
        DeviceIdentitySnapshot Snapshot,
        string UuidHash,
        IReadOnlyList<string> MacHashes);
}
