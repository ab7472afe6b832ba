namespace Signage.Core.Models;

/// <summary>The enrolled identity of this device, as licences are bound to it.</summary>
/// <param name="AlgorithmVersion">The fingerprint algorithm version used at enrolment.</param>
/// <param name="DevicePublicKeyThumbprint">Base64url SHA-256 of the device key's SubjectPublicKeyInfo.</param>
/// <param name="EnrollmentFingerprintHash">The hardware fingerprint taken at enrolment.</param>
/// <param name="TpmBacked">Whether the device key lives in a TPM.</param>
/// <param name="EnrolledUtc">When the device enrolled.</param>
public sealed record DeviceIdentitySnapshot(
    int AlgorithmVersion,
    string DevicePublicKeyThumbprint,
    string EnrollmentFingerprintHash,
    bool TpmBacked,
    DateTimeOffset EnrolledUtc);
