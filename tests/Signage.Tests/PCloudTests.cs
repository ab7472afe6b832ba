/*
 * Checks the pCloud share-link support against a fake web handler and pure parsing. The provider
 * test walks the whole path a folder link takes: resolve to a folder, list its children, then
 * download one child into staging, with each step answered by a canned API or content response
 * keyed on host and path. The remaining tests cover which links the parser accepts, the refusal of
 * direct file links and the removal of codes from logged URLs.
 */
using Signage.Cloud.PCloud;
using Xunit;

namespace Signage.Tests;

public sealed class PCloudTests
{
    [Fact]
    public async Task FolderLinkResolvesListsAndDownloads()
    {
        using var dir = new TempDir();
        // Only the public-link lookup, the download link for fileid 11 and that file's bytes are
        // served; every other request gets null.
        var web = new FakeWebHandler(uri => uri switch
        {
            { Host: "api.pcloud.com", AbsolutePath: "/showpublink" } => FakeWebHandler.Text("""
                {"result":0,"metadata":{"isfolder":true,"contents":[
                  {"isfolder":false,"name":"a.jpg","fileid":11,"size":3,"hash":123,"contenttype":"image/jpeg"},
                  {"isfolder":true,"name":"sub"},
                  {"isfolder":false,"name":"b.png","fileid":12,"size":3,"contenttype":"image/png"}]}}
                """),
            { Host: "api.pcloud.com", AbsolutePath: "/getpublinkdownload" } when uri.Query.Contains("fileid=11") =>
                FakeWebHandler.Text("""{"result":0,"path":"/tok/a.jpg","hosts":["p-def1.pcloud.com"]}"""),
            { Host: "p-def1.pcloud.com", AbsolutePath: "/tok/a.jpg" } => FakeWebHandler.Bytes([1, 2, 3]),
            _ => null,
        });
        using var provider = new PCloudLinkProvider(new HttpClient(web));

        var folder = await provider.TryResolveFolderAsync("https://u.pcloud.link/publink/show?code=kZcode", default);
        Assert.Equal("kZcode", folder?.StableFolderId);
        var snapshot = await provider.ListChildrenAsync(folder!, default);
        // The provider's failure message becomes the assertion text if the listing is incomplete.
        Assert.True(snapshot.IsComplete, provider.LastFailureMessage);
        // The sub entry is a folder, so only the two files are listed, in their original order.
        Assert.Equal(["a.jpg", "b.png"], snapshot.Items.Select(i => i.Name));

        // Item 0 is a.jpg, the only file whose download link the fake serves.
        await provider.DownloadToStagingAsync(folder!, snapshot.Items[0], dir.File("a.jpg"), default);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(dir.File("a.jpg")));
    }

    [Fact]
    public async Task FileLinkIsRefusedWithItsMessage()
    {
        using var provider = new PCloudLinkProvider(new HttpClient(new FakeWebHandler(_ => null)));
        // A file host URL resolves to nothing, and the reason is kept in LastFailureMessage.
        Assert.Null(await provider.TryResolveFolderAsync("https://p-def1.pcloud.com/tok/a.jpg", default));
        Assert.Contains("direct pCloud file link", provider.LastFailureMessage);
    }

    [Theory]
    [InlineData("https://u.pcloud.link/publink/show?code=kZ1", "kZ1", PCloudRegion.UnitedStates)]
    [InlineData(" https://e.pcloud.link/publink/show?code=kZ1 ", "kZ1", PCloudRegion.Europe)]
    [InlineData("https://my.pcloud.com/#page=publink&code=kZ1", "kZ1", PCloudRegion.UnitedStates)]
    [InlineData("https://u.pcloud.link/publink/show?code=", null, null)]
    [InlineData("http://u.pcloud.link/publink/show?code=kZ1", null, null)]
    [InlineData("https://api.pcloud.com/showpublink?code=kZ1", null, null)]
    [InlineData("https://pcloud.link.evil.example/publink/show?code=kZ1", null, null)]
    [InlineData("not a url", null, null)]
    public void UrlParserAcceptsShareLinksAndRefusesOthers(string url, string? code, PCloudRegion? region)
    {
        // Accepted: a trimmed link, the e. host as Europe, the my.pcloud.com fragment form.
        // Refused: an empty code, plain http, the API host, a lookalike host that only begins with
        // pcloud.link, and text that is not a URL.
        var locator = PCloudUrlParser.TryParse(url);
        Assert.Equal(code, locator?.Code);
        Assert.Equal(region, locator?.PreferredRegion);
        // None of these, accepted or not, counts as a direct file link.
        Assert.False(PCloudUrlParser.IsDirectFileLink(url));
    }

    [Fact]
    public void RedactionDropsTheCodeAndLinkPath()
    {
        // A share link keeps only its scheme and host; an API URL keeps its path and loses only
        // the query that carries the code.
        Assert.Equal("https://u.pcloud.link/(redacted)", UrlRedaction.Redact("https://u.pcloud.link/publink/show?code=SECRET"));
        Assert.Equal("https://api.pcloud.com/showpublink", UrlRedaction.Redact("https://api.pcloud.com/showpublink?code=SECRET"));
    }
}
