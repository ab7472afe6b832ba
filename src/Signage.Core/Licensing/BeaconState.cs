namespace Signage.Core.Licensing;

/// <summary>The last signed status beacon that was accepted.</summary>
/// <param name="IssuedAtUtc">When the issuer signed the beacon; a later beacon may not be older.</param>
/// <param name="RevokedLicenseIds">The licences the issuer has revoked.</param>
public sealed record BeaconState(DateTimeOffset IssuedAtUtc, IReadOnlyCollection<Guid> RevokedLicenseIds);
