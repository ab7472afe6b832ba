namespace Signage.Player;

public sealed class SettingsValidationException(IReadOnlyList<IReadOnlyList<string>> errors)
    : InvalidOperationException("Player settings are invalid: " + string.Join(" | ", errors.SelectMany(error => error)))
{
    /// <summary>
    /// Each inner list is copied into an array, so later changes to the caller's lists do not alter
    /// Errors.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<string>> Errors { get; } = errors.Select(error => error.ToArray()).ToArray();
}
