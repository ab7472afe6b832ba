// Local stand-in for Google Drive, pCloud, the National Weather Service and the licence beacon:
// the data folder it serves. Each subfolder is one shared folder (a Drive folder id and a pCloud
// share code at once); everything the answers say about a file is read from the file itself.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.StaticFiles;

namespace Signage.Stubs;

/// <summary>One file of a shared folder.</summary>
public sealed record SharedFile(string Folder, string Name, string FullPath, long Size, DateTime ModifiedUtc)
{
    private static readonly FileExtensionContentTypeProvider Types = new();

    /// <summary>Opaque id naming this file: base64url of "folder/name".</summary>
    public string Id => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(Folder + "/" + Name));

    /// <summary>The MIME type for the file's extension.</summary>
    public string ContentType => Types.TryGetContentType(Name, out string? type) ? type : "application/octet-stream";

    /// <summary>Lower-case hex MD5 of the content, as Drive's md5Checksum.</summary>
    public string Md5() => Convert.ToHexStringLower(MD5.HashData(File.ReadAllBytes(FullPath)));

    /// <summary>A 64-bit content hash, as pCloud's hash.</summary>
    public ulong Hash64() => BitConverter.ToUInt64(SHA1.HashData(File.ReadAllBytes(FullPath)));
}

/// <summary>The data folder given on the command line.</summary>
public sealed class DataFolder(string root)
{
    /// <summary>Absolute path of the data folder.</summary>
    public string Root { get; } = Path.GetFullPath(root);

    /// <summary>The files of shared folder <paramref name="folder"/> by ordinal name, or null when there is no such folder.</summary>
    public IReadOnlyList<SharedFile>? Files(string? folder) =>
        IsPlainName(folder) && Directory.Exists(Path.Combine(Root, folder!))
            ? [.. Directory.GetFiles(Path.Combine(Root, folder!)).Select(p => Find(folder!, Path.GetFileName(p))).OfType<SharedFile>().OrderBy(f => f.Name, StringComparer.Ordinal)]
            : null;

    /// <summary>The file an <see cref="SharedFile.Id"/> names, or null.</summary>
    public SharedFile? FromId(string id)
    {
        try
        {
            string[] parts = Encoding.UTF8.GetString(Base64Url.DecodeFromChars(id)).Split('/');
            return parts.Length == 2 ? Find(parts[0], parts[1]) : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private SharedFile? Find(string folder, string name)
    {
        string path = Path.Combine(Root, folder, name);
        if (!IsPlainName(folder) || !IsPlainName(name) || name.StartsWith('.') || !File.Exists(path))
        {
            return null;
        }

        var info = new FileInfo(path);
        return new SharedFile(folder, name, path, info.Length, info.LastWriteTimeUtc);
    }

    private static bool IsPlainName(string? name) =>
        !string.IsNullOrEmpty(name) && name is not "." and not ".." && name == Path.GetFileName(name);
}
