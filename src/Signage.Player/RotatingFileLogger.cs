using System.Globalization;
using System.Text;

namespace Signage.Player;

/// <summary>
/// Size-rotating plain-text logger. When the active file would grow past the configured
/// maximum size it is shifted through the numbered backups (<c>.1</c> … <c>.{maxFiles-1}</c>)
/// and a fresh, empty active file starts. Total disk footprint is bounded at roughly
/// <c>maxFiles × maxBytes</c> regardless of how long the player runs.
/// </summary>
public sealed class RotatingFileLogger : IDisposable
{
    private readonly string _path;
    private readonly long _maxBytes;
    private readonly int _maxFiles;
    private readonly Func<DateTimeOffset> _now;
    private readonly Lock _gate = new();
    private bool _disposed;

    /// <summary>Defaults: 1 MiB × 3 files = 3 MiB max per log.</summary>
    public const long DefaultMaxBytes = 1L * 1024 * 1024;
    public const int DefaultMaxFiles = 3;

    public RotatingFileLogger(string path, long maxBytes = DefaultMaxBytes, int maxFiles = DefaultMaxFiles,
        Func<DateTimeOffset>? now = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Below 1024 bytes a single timestamped line could exceed the cap and force a rotation on
        // nearly every write.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxBytes, 1024L);
        // With maxFiles of 1 rotation deletes the active file instead of moving it, so no
        // backups are kept.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxFiles, 1);
        _path = Path.GetFullPath(path);
        _maxBytes = maxBytes;
        _maxFiles = maxFiles;
        // Timestamps are always formatted in UTC, even when the injected clock returns another
        // offset.
        _now = now ?? (() => DateTimeOffset.UtcNow);
        var dir = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
    }

    /// <summary>The active log file's full path.</summary>
    public string FilePath => _path;

    public void Write(string category, string message)
    {
        // Writes after Dispose are dropped silently rather than throwing, so background loops can
        // outlive the logger.
        if (_disposed)
        {
            return;
        }
        var line = string.Create(
            CultureInfo.InvariantCulture,
            $"{_now().ToUniversalTime():yyyy-MM-dd HH:mm:ss}Z [{category}] {message}{Environment.NewLine}");
        using var _ = _gate.EnterScope();
        try
        {
            // Rotation is checked against the incoming line's UTF-8 byte count, so a line that
            // would overflow starts the fresh file instead.
            RotateIfNeeded(Encoding.UTF8.GetByteCount(line));
            File.AppendAllText(_path, line, Encoding.UTF8);
        }
        catch (IOException)
        {
            // Logging is best-effort — never throw out of a background loop on a transient filesystem error.
        }
        catch (UnauthorizedAccessException)
        {
            // Same — a permission glitch must not kill playback.
        }
    }

    /// <summary>
    /// Read the last <paramref name="maxLines"/> entries from the active file. Older backups
    /// are not included.
    /// </summary>
    public IReadOnlyList<string> ReadTail(int maxLines)
    {
        // Taking the lock keeps a concurrent rotation from moving the file out from under the
        // read.
        using var _ = _gate.EnterScope();
        if (!File.Exists(_path))
        {
            return [];
        }
        var all = File.ReadAllLines(_path);
        // A maxLines of zero or less returns the whole file, because the slice is only taken when
        // the length exceeds it.
        return all.Length <= maxLines ? all : all[^maxLines..];
    }

    public void Dispose() => _disposed = true;

    /// <summary>
    /// Shift the existing backups up by one (<c>.1</c> → <c>.2</c>, …, dropping the oldest)
    /// and move the active file into the <c>.1</c> slot, so the next write starts a fresh
    /// active file.
    /// </summary>
    private void RotateIfNeeded(int incomingBytes)
    {
        if (!File.Exists(_path))
        {
            return;
        }
        var current = new FileInfo(_path).Length;
        if (current + incomingBytes <= _maxBytes)
        {
            return;
        }
        var oldest = $"{_path}.{_maxFiles - 1}";
        if (File.Exists(oldest))
        {
            File.Delete(oldest);
        }
        // Backups move from highest to lowest so that no file is overwritten before it has been
        // shifted.
        for (var i = _maxFiles - 2; i >= 1; i--)
        {
            var src = $"{_path}.{i}";
            if (File.Exists(src))
            {
                File.Move(src, $"{_path}.{i + 1}", overwrite: true);
            }
        }
        // On a fresh start with a 1024-byte cap, a 1,000-byte file plus a 40-byte line becomes
        // ".1" (or is deleted when no backups are kept), and the append creates a new active file.
        if (_maxFiles > 1)
        {
            File.Move(_path, _path + ".1", overwrite: true);
        }
        else
        {
            File.Delete(_path);
        }
    }
}
