namespace Signage.Player;

/// <summary>
/// Result summary for a cache clear operation.
/// </summary>
public sealed record CacheClearResult(
    string Root,
    int FilesDeleted,
    int FilesProtected,
    int FilesInUse);
