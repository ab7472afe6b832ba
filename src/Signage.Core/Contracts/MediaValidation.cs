/*
 * Result of a media check, holding a pass flag, nullable width and height, and a nullable reason.
 */
namespace Signage.Core.Contracts;

public sealed record MediaValidation(
    bool Ok,
    int? Width,
    int? Height,
    string? Reason);
