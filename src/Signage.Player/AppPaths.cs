using System.Security;

namespace Signage.Player;

/// <summary>
/// Per-user product locations, defaulting to
/// <c>%LOCALAPPDATA%\AdaptiveSolo</c>: the
/// install-and-run path is `%LOCALAPPDATA%` by design — never the install
/// folder, which a non-admin user may not be able to create —
/// while the device key, provider configs, database and caches all live
/// under that root. Matching the installer's `FixedLocation` flag keeps
/// manifest paths identical on customer machines.
/// </summary>
public sealed record AppPaths(
    string Root,
    string DatabasePath,
    string CacheRoot,
    string LogRoot,
    string DataRoot,
    string SeedRoot)
{
    /// <summary>Customer-visible product folder (no publisher brand in paths).</summary>
    public const string ProductFolderName = "AdaptiveSolo";

    /// <summary>Database file name; the incremental installer never touches the *.db family.</summary>
    public const string DatabaseFileName = "signage.db";

    public static AppPaths ForLocalAppData(string? overrideRoot = null)
    {
        // A non-null override replaces the whole root, including the product folder name.
        string root = overrideRoot ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ProductFolderName);
        // DataRoot and SeedRoot sit under the application's base folder, not under Root. An
        // override leaves them unchanged, and EnsureCreated never probes them.
        return new AppPaths(
            Root: root,
            DatabasePath: Path.Combine(root, "db", DatabaseFileName),
            CacheRoot: Path.Combine(root, "cache"),
            LogRoot: Path.Combine(root, "logs"),
            DataRoot: Path.Combine(AppContext.BaseDirectory, "data"),
            SeedRoot: Path.Combine(AppContext.BaseDirectory, "assets", "seed"));
    }

    /// <summary>
    /// The device key shares the db folder with the database, so the db probe covers it.
    /// </summary>
    public string DeviceKeyPath => Path.Combine(Root, "db", "device.key");

    /// <summary>Add-on US ZIP → lat/lon table (GeoNames).</summary>
    public string GazetteerPath => Path.Combine(DataRoot, "geonames", "us_zip_gazetteer.csv");

    /// <summary>First-run recovery marker written only by reinstall/uninstall.</summary>
    public string RecoveryFilePath => Path.Combine(Root, MaintenanceAccess.RecoveryFileName);

    /// <summary>
    /// Creates the writable product folders and proves each is actually
    /// writable (probe + delete), since the per-user location is the one
    /// promise of the install-and-run path. A folder that
    /// cannot be created or written raises one plain-English
    /// <see cref="AppPathsException"/> that names the path and tells the
    /// owner what to do — never a raw Windows exception. Being
    /// invoked at the start of startup, it runs before, and independent of,
    /// the database (the log sink too).
    /// </summary>
    public AppPaths EnsureCreated()
    {
        // Only these folders are probed, one at a time. The first one that fails stops the loop
        // and is the one named in the message.
        foreach (string folder in new[] { Root, Path.Combine(Root, "db"), CacheRoot, LogRoot })
        {
            EnsureWritable(folder);
        }
        return this;
    }

    private static void EnsureWritable(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            // Unique probe name (never collides with application files).
            string probe = Path.Combine(folder, ".aipswrite-" + Guid.NewGuid().ToString("N"));
            // The using block closes the handle before the delete, because Windows cannot delete a
            // file that is still open.
            using (File.Create(probe)) { }
            File.Delete(probe);
        }
        catch (Exception ex) when (
            ex is UnauthorizedAccessException or IOException
                or NotSupportedException or SecurityException)
        {
            // Only the four listed exception types are wrapped. Any other exception propagates
            // unchanged.
            throw new AppPathsException(
                $"Adaptive Solo cannot write to the folder \"{folder}\". " +
                "Give this Windows user write access to that folder, or choose " +
                "a different location, and start the player again.", ex);
        }
    }
}
