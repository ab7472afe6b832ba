/*
 * Pairs a license payload with its license text and the UTC time it was stored.
 */
using Signage.Core.Models;

namespace Signage.Core.Contracts;

public sealed record StoredLicense(
    LicensePayload Payload,
    string LicenseText,
    DateTimeOffset StoredUtc);
