// Local stand-in for Google Drive: the public folder page (drive.google.com), the Drive v3 listing
// and alt=media download (www.googleapis.com) and the plain download host (drive.usercontent.google.com).
using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Signage.Stubs;

/// <summary>Maps the Google Drive endpoints the player's Google client calls.</summary>
public static partial class GoogleDriveStub
{
    /// <summary>Host names this stand-in answers for.</summary>
    public static readonly string[] Hosts = ["drive.google.com", "www.googleapis.com", "drive.usercontent.google.com"];

    /// <summary>Maps the endpoints; the API key is made fresh for each run and only found on the folder pages.</summary>
    public static void Map(WebApplication app, DataFolder data)
    {
        string key = "AIzaSy" + RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_", 33);

        app.MapGet("/drive/folders/{id}", (string id) => data.Files(id) is null
                ? Results.Content("<!DOCTYPE html><html><body>Sorry, the file you have requested does not exist.</body></html>", "text/html", statusCode: 404)
                : Results.Content($$"""<!DOCTYPE html><html><head><title>Google Drive</title></head><body><script>window.viewerData={"apiHost":"https://clients6.google.com","apiKey":"{{key}}"};</script></body></html>""", "text/html"))
            .RequireHost(Hosts[0]);

        app.MapGet("/drive/v3/files", (HttpRequest request) =>
        {
            if (KeyError(request, key) is { } refused)
            {
                return refused;
            }

            // Only a leading '<id>' in parents clause is read and the rest of q is ignored here,
            // unlike Google Drive, which applies the whole query.
            Match parent = ParentPattern().Match(request.Query["q"].ToString());
            if (data.Files(parent.Groups[1].Value) is not { } files)
            {
                return Error(404, $"File not found: {parent.Groups[1].Value}.", "NOT_FOUND");
            }

            int size = int.TryParse(request.Query["pageSize"], CultureInfo.InvariantCulture, out int asked) && asked > 0 ? Math.Min(asked, 1000) : 100;
            // Page tokens in this stub are plain offsets into the list, whereas Google Drive's are
            // opaque strings.
            string token = request.Query["pageToken"].ToString();
            int start = 0;
            if (token.Length > 0 && (!int.TryParse(token, CultureInfo.InvariantCulture, out start) || start < 0 || start > files.Count))
            {
                return Error(400, "Invalid Value", "INVALID_ARGUMENT");
            }

            return Results.Json(new
            {
                kind = "drive#fileList",
                nextPageToken = start + size < files.Count ? (start + size).ToString(CultureInfo.InvariantCulture) : null,
                incompleteSearch = false,
                files = files.Skip(start).Take(size).Select(f => new
                {
                    kind = "drive#file",
                    id = f.Id,
                    name = f.Name,
                    mimeType = f.ContentType,
                    size = f.Size.ToString(CultureInfo.InvariantCulture),
                    modifiedTime = f.ModifiedUtc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
                    md5Checksum = f.Md5(),
                }),
            });
        }).RequireHost(Hosts[1]);

        // Content is served with or without alt=media here, unlike Drive v3, which returns the
        // file's JSON metadata when alt is absent.
        app.MapGet("/drive/v3/files/{id}", (string id, HttpRequest request) => KeyError(request, key) ?? Serve(data.FromId(id), id))
            .RequireHost(Hosts[1]);

        app.MapGet("/download", (string? id) => Serve(id is null ? null : data.FromId(id), id))
            .RequireHost(Hosts[2]);
    }

    private static IResult? KeyError(HttpRequest request, string key) => request.Query["key"].ToString() switch
    {
        "" => Error(403, "Method doesn't allow unregistered callers. Please use API Key or other form of API consumer identity to call this API.", "PERMISSION_DENIED"),
        string given when given != key => Error(400, "API key not valid. Please pass a valid API key.", "INVALID_ARGUMENT"),
        _ => null,
    };

    private static IResult Serve(SharedFile? file, string? id) => file is null
        ? Error(404, $"File not found: {id}.", "NOT_FOUND")
        : Results.File(file.FullPath, file.ContentType, lastModified: file.ModifiedUtc);

    private static IResult Error(int code, string message, string status) =>
        Results.Json(new { error = new { code, message, status } }, statusCode: code);

    [GeneratedRegex("^'([^']*)' in parents")]
    private static partial Regex ParentPattern();
}
