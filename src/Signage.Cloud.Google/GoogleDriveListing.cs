using Signage.Core.Models;

namespace Signage.Cloud.Google;

// The outcome of listing a shared folder: the items found, whether the listing can be trusted
// as complete, the reason when it cannot, and the key that opened the listing.
public sealed record GoogleDriveListing(
    IReadOnlyList<RemoteMediaItem> Items,
    bool IsComplete,
    string? FailureMessage,
    string? WorkingKey);
