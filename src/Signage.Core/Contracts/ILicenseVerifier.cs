/*
 * Declares the reasons a license check can fail, and the contract that checks license text against
 * a snapshot of this device's identity.
 */
using Signage.Core.Models;

namespace Signage.Core.Contracts;

public enum LicenseVerifyFailure
{
    None,
    BadSignature,
    UnknownAlgorithm,
    UnknownKeyId,
    MalformedPayload,
    WrongProduct,
    DeviceMismatch,
    Expired,
}

/// <summary>Verifies a license text against this device's identity.</summary>
public interface ILicenseVerifier
{
    LicenseVerifyResult Verify(string licenseText, DeviceIdentitySnapshot thisDevice);
}
