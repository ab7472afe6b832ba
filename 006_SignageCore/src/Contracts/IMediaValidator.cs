namespace Signage.Core.Contracts;

/// <summary>
/// Validates staged media.
/// </summary>
public interface IMediaValidator
{
    /// <summary>
    /// The path points to a staged file; a rejection blocks its promotion.
    /// </summary>
    Task<MediaValidation> ValidateAsync(string path, CancellationToken ct);
}

/// <summary>Media validation result.</summary>
public sealed class MediaValidation
{
    /// <summary>
    /// Instances come only from Allowed or Rejected, so IsAllowed always matches the factory used.
    /// </summary>
    private MediaValidation(bool isAllowed, string reason)
    {
        IsAllowed = isAllowed;
        Reason = reason;
    }

    public bool IsAllowed { get; }
    public string Reason { get; }

    /// <summary>
    /// A reason is kept even for allowed media.
    /// </summary>
    public static MediaValidation Allowed(string reason) => new(isAllowed: true, reason);
    public static MediaValidation Rejected(string reason) => new(isAllowed: false, reason);
}
