/*
 * Tests the Google Drive folder client against FakeWebHandler. The client must resolve a shared
 * folder link by reading the API key from the folder page, list the folder across two pages with
 * that key and download one file. The other tests cover the link shapes the URL parser accepts and
 * refuses, the key extractor's failure on a page without a usable key, and link redaction.
 * FakeWebHandler records every requested URI and answers from a route function, giving 404 when
 * the route returns null, so any request the test did not plan for fails.
 */
using System.Net;
using System.Text;
using Signage.Cloud.Google;
using Xunit;

namespace Signage.Tests;

public sealed class GoogleDriveTests
{
    private const string Key = "AIzaSyA0123456789abcdefghijklmnopqrstu";

    [Fact]
    public async Task FolderLinkResolvesListsTwoPicturesAcrossPagesAndDownloadsOne()
    {
        using var dir = new TempDir();
        // Routes are tried in order: the folder page holds the key in a script, a listing with
        // pageToken=p2 gets the second page, any other listing gets the first page with
        // nextPageToken p2, and only img1 has content.
        var web = new FakeWebHandler(uri => uri switch
        {
            { Host: "drive.google.com" } => FakeWebHandler.Text($"<script>'https://clients6.google.com','{Key}'</script>", "text/html"),
            { AbsolutePath: "/drive/v3/files" } when uri.Query.Contains("pageToken=p2") =>
                FakeWebHandler.Text("""{"files":[{"id":"img2","name":"b.png","mimeType":"image/png","size":"3"}]}"""),
            { AbsolutePath: "/drive/v3/files" } =>
                FakeWebHandler.Text("""{"nextPageToken":"p2","files":[{"id":"img1","name":"a.jpg","mimeType":"image/jpeg","size":"3","md5Checksum":"abc"}]}"""),
            { AbsolutePath: "/drive/v3/files/img1" } => FakeWebHandler.Bytes([1, 2, 3]),
            _ => null,
        });
        using var provider = new GoogleDriveLinkProvider(new HttpClient(web));

        var folder = await provider.TryResolveFolderAsync("https://drive.google.com/drive/folders/Folder12345?resourcekey=0-rk", default);
        Assert.NotNull(folder);
        var snapshot = await provider.ListChildrenAsync(folder, default);
        // If the listing comes back incomplete, the client's last failure message becomes the
        // assert's message.
        Assert.True(snapshot.IsComplete, provider.LastFailureMessage);
        // Files from both pages must be gathered in order: a.jpg from the first page, b.png from
        // the page asked for with p2.
        Assert.Equal(["a.jpg", "b.png"], snapshot.Items.Select(i => i.Name));
        // At least one request must carry the key read from the folder page.
        Assert.Contains(web.Requests, r => r.Query.Contains("key=" + Key));

        // Only /drive/v3/files/img1 answers with bytes, so the download must ask for the file by
        // its id on that path.
        await provider.DownloadToStagingAsync(folder, snapshot.Items[0], dir.File("a.jpg"), default);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(dir.File("a.jpg")));
    }

    /// <summary>
    /// Each row gives a link and the folder id and resource key the parser must return, or null for
    /// both when it must refuse. Accepted: surrounding spaces, a /u/2/ account path, open?id=, and
    /// a resource key after a '#'. Refused: plain http, a host that only starts with
    /// drive.google.com, the id "short" and a relative path.
    /// </summary>
    [Theory]
    [InlineData("https://drive.google.com/drive/folders/Folder12345", "Folder12345", null)]
    [InlineData(" https://drive.google.com/drive/u/2/folders/Folder12345?resourcekey=0-rk ", "Folder12345", "0-rk")]
    [InlineData("https://drive.google.com/open?id=Folder12345", "Folder12345", null)]
    [InlineData("https://drive.google.com/embeddedfolderview?id=Folder12345#grid?resourcekey=0-rk", "Folder12345", "0-rk")]
    [InlineData("http://drive.google.com/drive/folders/Folder12345", null, null)]
    [InlineData("https://drive.google.com.evil.example/drive/folders/Folder12345", null, null)]
    [InlineData("https://drive.google.com/drive/folders/short", null, null)]
    [InlineData("drive/folders/Folder12345", null, null)]
    public void UrlParserAcceptsFolderShapesAndRefusesOthers(string url, string? id, string? resourceKey)
    {
        var locator = GoogleDriveUrlParser.TryParse(url);
        Assert.Equal(id, locator?.FolderId);
        Assert.Equal(resourceKey, locator?.ResourceKey);
    }

    [Fact]
    public void PageWithoutKeyGivesAReasonInsteadOfKeys()
    {
        // A page with the key prefix but too few characters after it must give no key, along with
        // the extractor's fixed reason.
        var extraction = GoogleDrivePageKeyExtractor.Extract("<html>AIzaSyTooShort</html>");
        Assert.False(extraction.Found);
        Assert.Equal(GoogleDrivePageKeyExtractor.KeyNotFoundMessage, extraction.FailureReason);
    }

    [Fact]
    public void RedactionDropsResourceKeyAndFragment()
    {
        // Scheme, host and path are kept, while the query holding the resource key and the
        // fragment are dropped; text that is not a URL becomes a fixed placeholder.
        Assert.Equal("https://drive.google.com/drive/folders/F1", UrlRedaction.Redact("https://drive.google.com/drive/folders/F1?resourcekey=SECRET#x"));
        Assert.Equal("(unparsable url)", UrlRedaction.Redact("not a url"));
    }
}

/// <summary>Answers each request from a route the test writes; a route returning null gives 404.</summary>
public sealed class FakeWebHandler(Func<Uri, HttpResponseMessage?> route) : HttpMessageHandler
{
    /// <summary>
    /// Every URI sent, in order, so tests can check what the client asked for.
    /// </summary>
    public List<Uri> Requests { get; } = [];

    public static HttpResponseMessage Text(string body, string type = "application/json") =>
        new(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, type) };

    public static HttpResponseMessage Bytes(byte[] body) =>
        new(HttpStatusCode.OK) { Content = new ByteArrayContent(body) };

    /// <summary>
    /// Records the request before routing, so requests that end in 404 are listed as well.
    /// </summary>
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Requests.Add(request.RequestUri!);
        return Task.FromResult(route(request.RequestUri!) ?? new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}
