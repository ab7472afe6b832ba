using System.Security.Cryptography;
using System.Text;
using Signage.Core.Contracts;
using Signage.Core.Models;

namespace Signage.Core.Sync;

/// <summary>
/// The local file-system staging area.
/// Under `rootPath` it keeps a `staging/` folder for temporary files and Canonical Assets being
/// promoted, and `assets/` (its sibling) for promoted Canonical Assets.
/// Paths must be absolute (the caller's duty).
/// </summary>
public sealed class FileSystemStagingArea : IStagingArea
{
    private const string TempSuffix = ".part";
    private const string StagedSuffix = ".staged";

    private readonly string _stagingDirectory;
    private readonly string _assetDirectory;

    /// <param name="rootPath">The cache root folder (absolute path).</param>
    public FileSystemStagingArea(string rootPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);
        _stagingDirectory = Path.Combine(rootPath, "staging");
        _assetDirectory = Path.Combine(rootPath, "assets");
        Directory.CreateDirectory(_stagingDirectory);
        Directory.CreateDirectory(_assetDirectory);
    }

    /// <summary>The staging folder (absolute path).</summary>
    public string StagingDirectory => _stagingDirectory;

    /// <summary>The Canonical Asset folder (absolute path).</summary>
    public string AssetDirectory => _assetDirectory;

    public Task<IReadOnlyList<string>> ListOrphansAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // In any state, every file in the staging folder is an orphan waiting to be cleaned up.
        return Task.FromResult<IReadOnlyList<string>>(Directory.GetFiles(_stagingDirectory));
    }

    public Task<int> RecoverOrphansAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var removed = 0;
        foreach (var file in Directory.GetFiles(_stagingDirectory))
        {
            File.Delete(file);
            removed++;
        }
        return Task.FromResult(removed);
    }

    public Task<StagedFile> AllocateAsync(
        CloudProviderKind source,
        string providerId,
        string revisionMarker,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Each part is sanitized and suffixed with a hash of its raw text, so distinct ids that
        // sanitize alike still get distinct names. A source, id and revision triple always maps to
        // the same pair of paths.
        var baseName = $"{source}-{Sanitize(providerId)}-{Sanitize(revisionMarker)}";
        var tempPath = Path.Combine(_stagingDirectory, baseName + TempSuffix);
        var stagedPath = Path.Combine(_stagingDirectory, baseName + StagedSuffix);

        // Before allocating again, any temporary or staged variant left behind is deleted.
        File.Delete(tempPath);
        File.Delete(stagedPath);

        return Task.FromResult(new StagedFile(source, providerId, revisionMarker, tempPath, stagedPath));
    }

    public Task CompleteAsync(StagedFile staged, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The temp-to-staged rename is what marks a download complete, so a ".staged" file never
        // holds a partial body.
        File.Move(staged.TempPath, staged.StagedPath, overwrite: true);
        return Task.CompletedTask;
    }

    public Task<long> GetStagedSizeAsync(StagedFile staged, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Reads the staged path, so this is only valid after CompleteAsync has run.
        return Task.FromResult(new FileInfo(staged.StagedPath).Length);
    }

    public Task<string> PromoteAsync(StagedFile staged, string finalFileName, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        ArgumentException.ThrowIfNullOrWhiteSpace(finalFileName);
        var finalPath = Path.Combine(_assetDirectory, finalFileName);
        // Overwrite lets a newer revision replace an asset with the same final name; the staged
        // file no longer exists afterwards.
        File.Move(staged.StagedPath, finalPath, overwrite: true);
        return Task.FromResult(finalPath);
    }

    public bool IsPromoted(string finalFileName) => File.Exists(Path.Combine(_assetDirectory, finalFileName));

    public Task DiscardAsync(StagedFile staged, CancellationToken ct)
    {
        // Deletes both variants because the caller may discard before or after completion.
        File.Delete(staged.TempPath);
        File.Delete(staged.StagedPath);
        return Task.CompletedTask;
    }

    // Makes an id safe as a file name: anything but letters and digits ('-' and '.' kept) becomes
    // '_', and the first 8 hex digits of its SHA-256 avoid collisions, so a hostile third-party id
    // ("../../evil") cannot escape the staging folder.
    private static string Sanitize(string value)
    {
        // Only ASCII letters, digits, '-' and '.' survive, so path separators cannot reach the
        // combined path.
        var safe = new string(value.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' ? c : '_').ToArray());
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)))[..8];
        // Truncation to 40 characters keeps names bounded, e.g. a 100-character id becomes 40
        // characters plus "-" and 8 hex digits.
        return (safe.Length <= 40 ? safe : safe[..40]) + "-" + hash;
    }
}
