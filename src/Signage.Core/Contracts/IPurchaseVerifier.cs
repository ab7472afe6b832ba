namespace Signage.Core.Contracts;

/// <summary>
/// Distinguishes a purchase that does not exist (<see cref="Exists"/> false, no email sends) from a verified,
/// non-refunded purchase whose buyer email does not match the submitted one (<see cref="EmailMatches"/>
/// false, still no email sends).
/// </summary>
public sealed class PurchaseVerification
{
    /// <summary>
    /// Shared instance for a purchase that is absent; every flag is false.
    /// </summary>
    public static readonly PurchaseVerification DoesNotExist
        = new(exists: false, refunded: false, emailMatches: false);

    /// <summary>
    /// Refunded and EmailMatches carry meaning only when exists is true.
    /// </summary>
    public PurchaseVerification(bool exists, bool refunded, bool emailMatches)
    {
        Exists = exists;
        Refunded = refunded;
        EmailMatches = emailMatches;
    }

    public bool Exists { get; }
    public bool Refunded { get; }
    public bool EmailMatches { get; }
}

/// <summary>
/// External purchase ledger (Shopify).
/// </summary>
public interface IPurchaseVerifier
{
    /// <summary>
    /// Callers must read Exists before EmailMatches, since both are false for a missing purchase.
    /// </summary>
    Task<PurchaseVerification> VerifyAsync(string purchaseEmail, string orderId, CancellationToken ct);
}
