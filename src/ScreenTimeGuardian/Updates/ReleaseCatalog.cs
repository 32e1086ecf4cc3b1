/*
 * Downloads the release catalog JSON and hands back its Windows entry only if it has a positive
 * build, a non-blank URL and an allowed download address. The two data classes map the JSON
 * property names onto the item and catalog shapes.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace ScreenTimeGuardian.Updates;

public sealed class ReleaseItem
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("build")]
    public int Build { get; set; }

    [JsonPropertyName("url")]
    public string Url { get; set; } = "";

    [JsonPropertyName("setupUrl")]
    public string SetupUrl { get; set; } = "";
}

public sealed class ReleaseCatalogFile
{
    [JsonPropertyName("windows")]
    public ReleaseItem? Windows { get; set; }
}

public static class ReleaseCatalog
{
    public const string CatalogUrl = "https://releases.example/home/releases.json";

    /// <summary>
    /// Only absolute https URLs pass, and only when the lower-cased host equals one of the three
    /// fixed names; a relative URL or an http one returns false.
    /// </summary>
    public static bool IsAllowedDownload(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttps) return false;

        var host = uri.Host.ToLowerInvariant();
        return host == "releases.example" || host == "downloads.example" || host == "www.downloads.example";
    }

    public static async Task<ReleaseItem?> FetchWindowsAsync(HttpClient http)
    {
        var catalog = await http.GetFromJsonAsync<ReleaseCatalogFile>(CatalogUrl);
        var item = catalog?.Windows;
        // A missing catalog or entry, a build of zero or below, or a blank URL all give null, so
        // callers need just one null check; HTTP and JSON errors still throw.
        if (item is null || item.Build <= 0 || string.IsNullOrWhiteSpace(item.Url)) return null;
        if (!IsAllowedDownload(item.Url)) return null;
        return item;
    }
}
