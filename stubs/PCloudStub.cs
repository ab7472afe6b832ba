// Local stand-in for pCloud: showpublink and getpublinkdownload on api.pcloud.com / eapi.pcloud.com,
// and the content host their answers name.
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Signage.Stubs;

/// <summary>Maps the pCloud public-link endpoints the player's pCloud client calls.</summary>
public static class PCloudStub
{
    /// <summary>The content host getpublinkdownload names.</summary>
    public const string ContentHost = "p-def1.pcloud.com";

    /// <summary>Host names this stand-in answers for.</summary>
    public static readonly string[] Hosts = ["api.pcloud.com", "eapi.pcloud.com", ContentHost];

    /// <summary>Maps the endpoints; every shared folder is known in both regions.</summary>
    public static void Map(WebApplication app, DataFolder data)
    {
        string[] api = [Hosts[0], Hosts[1]];

        app.MapGet("/showpublink", (string? code) =>
        {
            if (string.IsNullOrEmpty(code))
            {
                return Fail(1028, "Please provide 'code'.");
            }

            return data.Files(code) is not { } files ? Fail(7001, "Invalid link 'code'.") : Results.Json(new
            {
                result = 0,
                metadata = new
                {
                    isfolder = true,
                    name = code,
                    contents = files.Select(f => new
                    {
                        isfolder = false,
                        name = f.Name,
                        fileid = FileId(f),
                        size = f.Size,
                        modified = f.ModifiedUtc.ToString("ddd, dd MMM yyyy HH:mm:ss '+0000'", CultureInfo.InvariantCulture),
                        hash = f.Hash64(),
                        contenttype = f.ContentType,
                    }),
                },
            });
        }).RequireHost(api);

        app.MapGet("/getpublinkdownload", (string? code, string? fileid) =>
        {
            if (data.Files(code) is not { } files)
            {
                return Fail(7001, "Invalid link 'code'.");
            }

            SharedFile? file = files.FirstOrDefault(f => FileId(f).ToString(CultureInfo.InvariantCulture) == fileid);
            return file is null ? Fail(2009, "File not found.") : Results.Json(new
            {
                result = 0,
                path = "/" + file.Id + "/" + Uri.EscapeDataString(file.Name),
                hosts = new[] { ContentHost },
                expires = DateTime.UtcNow.AddHours(8).ToString("ddd, dd MMM yyyy HH:mm:ss '+0000'", CultureInfo.InvariantCulture),
            });
        }).RequireHost(api);

        // The expires time named above is never checked here, so a link keeps working, unlike
        // pCloud's download links, which stop working once they expire.
        app.MapGet("/{token}/{name}", (string token) => data.FromId(token) is { } file
                ? Results.File(file.FullPath, file.ContentType, lastModified: file.ModifiedUtc)
                : Results.NotFound())
            .RequireHost(ContentHost);
    }

    /// <summary>A stable numeric file id from the file's name.</summary>
    private static long FileId(SharedFile file) =>
        (long)(BinaryPrimitives.ReadUInt64LittleEndian(SHA256.HashData(Encoding.UTF8.GetBytes(file.Name))) >> 12);

    private static IResult Fail(int result, string error) => Results.Json(new { result, error });
}
