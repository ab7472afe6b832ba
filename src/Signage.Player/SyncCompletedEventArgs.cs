using Signage.Core.Models;

namespace Signage.Player;

// FailureMessage is the internal failure summary when Result.ChangeClass is Failed, else null.
public sealed record SyncCompletedEventArgs(SyncRunResult Result, string? FailureMessage);
