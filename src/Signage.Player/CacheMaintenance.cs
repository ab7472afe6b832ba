/*
 * Resolves the cache root from settings or the default path, then deletes every file beneath it
 * except the protected database, key and recovery files and anything under the db or log folders.
 * Files that cannot be deleted are counted rather than failing the clear. Paths are normalized
 * with GetFullPath and compared case-insensitively only on Windows.
 */
namespace Signage.Player;

/// <summary>
/// App-owned cache maintenance for the player database, HTTP cache, staging/current files and
/// temporary runtime files.
/// </summary>
public static class CacheMaintenance
{
    /// <summary>
    /// A blank or whitespace-only configured CacheRoot falls back to the default root from
    /// AppPaths.
    /// </summary>
    public static string ResolveCacheRoot(AppPaths paths, PlayerSettings settings)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(settings);

        return string.IsNullOrWhiteSpace(settings.CacheRoot)
            ? paths.CacheRoot
            : settings.CacheRoot;
    }

    /// <summary>
    /// Absolute paths whose content is never purged by cache maintenance — the local database
    /// (with its WAL/journal sidecars), the device key, its enrollment record, and the
    /// recovery file. These must survive a cache clear.
    /// </summary>
    public static IReadOnlyList<string> ProtectedPaths(AppPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);

        return
        [
            Full(paths.DatabasePath),
            Full(paths.DatabasePath + "-wal"),
            Full(paths.DatabasePath + "-shm"),
            Full(paths.DatabasePath + "-journal"),
            Full(paths.DeviceKeyPath),
            Full(paths.DeviceKeyPath + ".enrollment.json"),
            Full(paths.RecoveryFilePath),
        ];
    }

    public static CacheClearResult ClearCachedContent(AppPaths paths, PlayerSettings settings)
    {
        var root = ResolveCacheRoot(paths, settings);
        // A missing root is reported as a clear with all counts zero rather than an exception.
        if (!Directory.Exists(root))
        {
            return new CacheClearResult(root, 0, 0, 0);
        }

        var protectedPaths = new HashSet<string>(ProtectedPaths(paths), PathComparison);
        // Files under the db folder or the log root are kept even when they are not in the
        // protected list, which matters when the cache root contains them.
        var protectedFolders = new[]
        {
            Full(Path.Combine(paths.Root, "db")),
            Full(paths.LogRoot),
        };

        int deleted = 0, retainedProtected = 0, inUse = 0;
        // Enumeration recurses into every subdirectory, but only files are deleted and the
        // directory tree itself stays in place.
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            var full = Full(file);
            if (protectedPaths.Contains(full) || protectedFolders.Any(folder => IsUnder(full, folder)))
            {
                retainedProtected++;
                continue;
            }

            // A locked or access-denied file is counted as in use and the loop continues; any
            // other exception type still propagates.
            try
            {
                File.Delete(full);
                deleted++;
            }
            catch (IOException)
            {
                inUse++;
            }
            catch (UnauthorizedAccessException)
            {
                inUse++;
            }
        }

        return new CacheClearResult(root, deleted, retainedProtected, inUse);
    }

    private static StringComparer PathComparison =>
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    private static string Full(string path) => Path.GetFullPath(path);

    private static bool IsUnder(string candidate, string folder)
    {
        // The trailing separator stops a sibling such as db2 from matching db: folder /app/db
        // becomes prefix /app/db/, which /app/db2/x does not start with.
        var prefix = folder.EndsWith(Path.DirectorySeparatorChar)
            ? folder
            : folder + Path.DirectorySeparatorChar;

        return candidate.StartsWith(prefix, OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal);
    }
}
