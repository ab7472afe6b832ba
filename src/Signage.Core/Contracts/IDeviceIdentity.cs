/*
 * Declares device enrollment: reading any existing enrollment, which may be null, enrolling,
 * checking that anchors still match, and signing canonical bytes.
 */
using Signage.Core.Models;

namespace Signage.Core.Contracts;

public interface IDeviceIdentity
{
    Task<DeviceIdentitySnapshot?> GetEnrollmentAsync(CancellationToken ct);
    Task<DeviceIdentitySnapshot> EnrollAsync(CancellationToken ct);
    Task<bool> VerifyAnchorsStillMatchAsync(CancellationToken ct);
    Task<byte[]> SignAsync(ReadOnlyMemory<byte> canonicalBytes, CancellationToken ct);
}
