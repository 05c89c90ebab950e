/*
 * Fetches the website's JSON update feed and turns it into a MacUpdate only when every check
 * passes. The body must parse as an object with a version string that Version.TryParse accepts,
 * and with an absolute https url on the site's host or one of its subdomains. FetchAsync downloads
 * the text and hands it to Parse. IsNewer then compares the result with the running build after
 * padding both versions to four parts. Every failure, from the network to the JSON, ends as null
 * rather than an exception.
 */
using System.Net.Http;
using System.Text.Json;

namespace MeetingControlServer.Avalonia.Services;

/// <summary>Reads the update feed the website publishes.</summary>
public static class MacUpdateFeed
{
    public const string FeedUrl = "https://site.example/downloads/mac/appcast.json";

    const string Site = "site.example";

    /// <summary>What the feed says, or null if the whole of it did not arrive or did not read as one.</summary>
    /// <remarks>A malformed feed, a download that is not https on the site, and a server error page
    /// all come out as null.</remarks>
    public static MacUpdate? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return null;

            if (!root.TryGetProperty("version", out var version) ||
                version.ValueKind != JsonValueKind.String ||
                !Version.TryParse(version.GetString(), out var parsed))
                return null;

            if (!root.TryGetProperty("url", out var url) ||
                url.ValueKind != JsonValueKind.String ||
                !Uri.TryCreate(url.GetString(), UriKind.Absolute, out var download))
                return null;

            if (download.Scheme != Uri.UriSchemeHttps)
                return null;
            // The check accepts the exact host or a subdomain of it. The suffix includes the
            // leading dot, so downloads.site.example passes but othersite.example does not.
            if (!download.Host.Equals(Site, StringComparison.OrdinalIgnoreCase) &&
                !download.Host.EndsWith(".site.example", StringComparison.OrdinalIgnoreCase))
                return null;

            return new MacUpdate(parsed, download);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Whether what the feed lists goes beyond the build that is running.</summary>
    /// <remarks>A missing build or revision number counts as zero, so 1.2 and 1.2.0.0 compare equal.</remarks>
    public static bool IsNewer(MacUpdate update, Version installed) => Normalize(update.Version) > Normalize(installed);

    static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));

    /// <summary>Fetches the feed, or returns null if it cannot be reached.</summary>
    /// <remarks>Takes the client rather than owning one, so the caller's timeout and connection pool apply.</remarks>
    public static async Task<MacUpdate?> FetchAsync(HttpClient http, CancellationToken cancel = default)
    {
        try
        {
            return Parse(await http.GetStringAsync(FeedUrl, cancel).ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }
}
