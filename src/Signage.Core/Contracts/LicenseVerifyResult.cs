/*
 * Result of a license check, holding a validity flag, a failure value and a nullable payload.
 */
using Signage.Core.Models;

namespace Signage.Core.Contracts;

public sealed record LicenseVerifyResult(
    bool Valid,
    LicenseVerifyFailure Failure,
    LicensePayload? Payload);
