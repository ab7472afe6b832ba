using Signage.Core.Models;

namespace Signage.Core.Contracts;

/// <summary>
/// Destination for a file that has been identified as a license candidate. Implementations must prove a
/// candidate is genuine before disabling the trial or recording licensed state.
/// </summary>
public interface ILicenseFileSink
{
    /// <summary>
    /// Processes one candidate. <paramref name="download"/> streams the file's bytes. A failed verification
    /// leaves trial and licensed state untouched.
    /// </summary>
    Task HandleCandidateAsync(RemoteMediaItem item, Func<CancellationToken, Task<byte[]>> download, CancellationToken ct);
}
