using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Signage.Core.Licensing;

/// <summary>
/// Only Rejected is expected to carry a BeaconFailure; other outcomes leave Failure null.
/// </summary>
public enum BeaconOutcome { NotApplicable, FetchFailed, Rejected, Accepted, Revoked }
/// <summary>
/// Rollback and FutureIssued compare the issue time against the stored state.
/// </summary>
public enum BeaconFailure { None, Malformed, TooLarge, UnknownAlgorithm, UnknownKeyId, BadSignature, Rollback, FutureIssued }

/// <summary>
/// One evaluated beacon decision.
/// </summary>
public sealed record BeaconEvaluation(BeaconOutcome Outcome, BeaconFailure? Failure, BeaconState? State);

/// <summary>
/// Persists the authenticated beacon state across restarts.
/// </summary>
public interface IBeaconStateStore
{
    /// <summary>
    /// Returns null before any beacon has been accepted.
    /// </summary>
    Task<BeaconState?> GetAsync(CancellationToken ct);
    Task SetAsync(BeaconState state, CancellationToken ct);
}
