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
