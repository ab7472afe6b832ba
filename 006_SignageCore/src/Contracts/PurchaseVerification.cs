namespace Signage.Core.Contracts;

/// <summary>Describes a purchase verification.</summary>
/// <param name="Verified">Whether the value is verified.</param>
/// <param name="PurchaseEmail">The purchase email.</param>
/// <param name="OrderId">The order identifier.</param>
/// <param name="FailureReason">The failure reason.</param>
public sealed record PurchaseVerification(bool Verified, string? PurchaseEmail, string? OrderId, string? FailureReason);
