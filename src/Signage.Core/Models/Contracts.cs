/*
 * Positional records carrying activation data: a request with device key, hashed fingerprint and
 * signature, the license payload issued for it, and trial state.
 */
namespace Signage.Core.Models;

public sealed record ActivationRequestEnvelope(string ProductId, string SchemaVersion, Guid RequestId, string DevicePublicKeyBase64Url, string HashedFingerprint, int IdentityAlgorithmVersion, Guid? TrialTokenId, string DeviceSignatureBase64Url);

/// <summary>
/// UpdatesUntilUtc defaults to null and may be omitted, but ExpiresAtUtc has no default and must
/// always be passed, even as null.
/// </summary>
public sealed record LicensePayload(string SchemaVersion, Guid LicenseId, string ProductId, int EntitledMajorVersion, Guid EntitlementId, string DevicePublicKeyThumbprint, string EnrollmentFingerprintHash, int IdentityPolicyVersion, DateTimeOffset IssuedAtUtc, LicenseType LicenseType, DateTimeOffset? ExpiresAtUtc, DateTimeOffset? UpdatesUntilUtc = null);

/// <summary>
/// Only the two flags are non-nullable, so a missing trial token or unknown server times are held
/// as null.
/// </summary>
public sealed record TrialState(Guid? TrialTokenId, DateTimeOffset? ServerStartUtc, DateTimeOffset? ServerExpiryUtc, bool ProvisionedOnline, bool ClockRollbackSuspected);
