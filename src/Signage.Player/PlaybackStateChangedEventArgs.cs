/*
 * Immutable record carrying a single PlaybackState value, compared by value like any record.
 */
namespace Signage.Player;

public sealed record PlaybackStateChangedEventArgs(PlaybackState State);
