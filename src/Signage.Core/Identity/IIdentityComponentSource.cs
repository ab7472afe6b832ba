namespace Signage.Core.Identity;

/// <summary>
/// Produces the OS-provided components the identity hash expects.
/// </summary>
public interface IIdentityComponentSource
{
    /// <summary>
    /// Feeds the identity hash, so component order and content must stay stable.
    /// </summary>
    Task<IdentityComponents> GetComponentsAsync(CancellationToken ct);
}
