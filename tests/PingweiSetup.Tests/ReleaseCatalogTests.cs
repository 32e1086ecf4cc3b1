/*
 * These tests drive ReleaseCatalog through an HttpClient whose handler returns a fixed JSON body
 * and records the requested URI, so no network is used. One test checks that a full Windows entry
 * is parsed and fetched from CatalogUrl. Another expects null for a missing entry, a zero build, a
 * blank URL or a plain-http URL. The last checks which download URLs IsAllowedDownload accepts.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using ScreenTimeGuardian.Updates;

namespace PingweiSetup.Tests;

public class ReleaseCatalogTests
{
    /// <summary>
    /// Answers every request with status 200 and the given JSON, keeping the last request's URI in
    /// RequestedUri.
    /// </summary>
    private sealed class ReleaseServer(string json) : HttpMessageHandler
    {
        public Uri? RequestedUri { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            RequestedUri = request.RequestUri;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            });
        }
    }

    [Fact]
    public async Task FetchWindowsAsync_GivesTheWindowsReleaseFromTheCatalog()
    {
        var server = new ReleaseServer("""
            {"windows":{"version":"1.4.0","build":140,"url":"https://downloads.example/pingwei-1.4.0-win.zip","setupUrl":"https://downloads.example/PingweiSetup.exe"}}
            """);
        using var http = new HttpClient(server);

        var item = await ReleaseCatalog.FetchWindowsAsync(http);

        Assert.NotNull(item);
        Assert.Equal("1.4.0", item.Version);
        Assert.Equal(140, item.Build);
        Assert.Equal("https://downloads.example/pingwei-1.4.0-win.zip", item.Url);
        // Confirms that the client requested exactly the catalog address.
        Assert.Equal(new Uri(ReleaseCatalog.CatalogUrl), server.RequestedUri);
    }

    [Theory]
    [InlineData("""{}""")]
    [InlineData("""{"windows":{"version":"1.4.0","build":0,"url":"https://downloads.example/a.zip"}}""")]
    [InlineData("""{"windows":{"version":"1.4.0","build":140,"url":" "}}""")]
    [InlineData("""{"windows":{"version":"1.4.0","build":140,"url":"http://downloads.example/a.zip"}}""")]
    public async Task FetchWindowsAsync_GivesNullWhenNothingIsInstallable(string json)
    {
        using var http = new HttpClient(new ReleaseServer(json));

        Assert.Null(await ReleaseCatalog.FetchWindowsAsync(http));
    }

    /// <summary>
    /// The cases expect https only, a host match that ignores letter case, rejection of a longer
    /// host that merely starts with an allowed one, and rejection of a URL with no scheme.
    /// </summary>
    [Theory]
    [InlineData("https://releases.example/home/a.zip", true)]
    [InlineData("https://downloads.example/a.zip", true)]
    [InlineData("https://WWW.Downloads.Example/a.zip", true)]
    [InlineData("http://downloads.example/a.zip", false)]
    [InlineData("https://downloads.example.evil/a.zip", false)]
    [InlineData("downloads.example/a.zip", false)]
    public void IsAllowedDownload_FollowsTheSchemeAndHostRules(string url, bool allowed)
    {
        Assert.Equal(allowed, ReleaseCatalog.IsAllowedDownload(url));
    }
}
