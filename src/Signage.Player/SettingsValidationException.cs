namespace Signage.Player;

public sealed class SettingsValidationException(IReadOnlyList<string> errors)
    : InvalidOperationException("Player settings are invalid: " + string.Join(" | ", errors))
{
    /// <summary>
    /// The messages are copied into an array, so later changes to the caller's list do not alter
    /// Errors.
    /// </summary>
    public IReadOnlyList<string> Errors { get; } = errors.ToArray();
}
