/*
 * Checks whether a newer Windows build has been published, first by querying a JSON update service
 * and, if that yields nothing, by scanning the install page HTML for a setup file name. CheckAsync
 * validates the current version and the endpoint, then tries the protocol query and falls back to
 * the page. Both paths read at most 64 KiB and turn any failure into null rather than an
 * exception. The protocol reply is accepted only if its exact field set and its identity values
 * match the constants below. A coordinator wraps the client so that automatic checks run once per
 * coordinator instance and a given release is offered only once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Ralvobex.Windows.Core;

public static class WindowsApplicationIdentity
{
    public const string AppId = "com.example.ralvobex.windows.v1";
    public const string UpdatePlatform = "Windows";
    public const string UpdateChannel = "team-testing";
    public const string UpdateQueryProtocol = "RALVOBEX-UPDATE-QUERY/1";
    public const string UpdateResultProtocol = "RALVOBEX-UPDATE-RESULT/1";
    public const string InstallPage = "https://update-vendor.example/software/suiyuechuansuo";
    /// <summary>
    /// IsTrustedEndpoint accepts this URI only because it uses https, this exact host and path, the
    /// default port, and has no query; the request query is added later by BuildRequestUri.
    /// </summary>
    public static readonly Uri UpdateEndpoint = new("https://api.update-vendor.example/v1/app-updates/check");
    public static readonly Uri InstallPageUri = new(InstallPage);
    /// <summary>
    /// Built from the same InstallPage string that IsTrustedInstallPage compares against by
    /// AbsoluteUri.
    /// </summary>
    public static readonly Uri WebsiteReleasePageUri = new(InstallPage);
}

public sealed record WindowsSoftwareVersion(string Version, string Build)
{
    /// <summary>
    /// For example, Version "2024.5.1" and Build "37" display as "2024.5.1 (37)".
    /// </summary>
    public string Display => $"{Version} ({Build})";

    /// <summary>
    /// Maps Major.Minor.Build to Version and Revision to Build, so assembly version 2024.5.1.37
    /// gives ("2024.5.1", "37"). Major and Revision must be positive, while Minor and Build may be
    /// zero.
    /// </summary>
    public static WindowsSoftwareVersion FromAssembly(System.Reflection.Assembly assembly)
    {
        var version = assembly.GetName().Version ?? throw new InvalidOperationException("Windows 客户端缺少程序集版本。");
        if (version.Major <= 0 || version.Minor < 0 || version.Build < 0 || version.Revision <= 0)
        {
            throw new InvalidOperationException("Windows 客户端版本或构建号无效。");
        }

        return new WindowsSoftwareVersion(
            $"{version.Major}.{version.Minor}.{version.Build}",
            version.Revision.ToString(CultureInfo.InvariantCulture));
    }
}

/// <summary>
/// RequestId is the server's id for protocol results, or the fixed text "website-windows-page" for
/// results taken from the install page.
/// </summary>
public sealed record WindowsSoftwareUpdateResult(
    string RequestId,
    DateTimeOffset CheckedAt,
    bool UpdateAvailable,
    string LatestVersion,
    string LatestBuild,
    Uri InstallPageUrl);

public sealed class WindowsSoftwareUpdateClient : IDisposable
{
    /// <summary>
    /// The cap is checked twice: against the declared Content-Length, and against the bytes
    /// actually read in ReadBoundedAsync.
    /// </summary>
    private const int MaximumResponseBytes = 64 * 1024;
    private readonly HttpClient httpClient;
    private readonly Uri endpoint;
    /// <summary>
    /// Both public constructors pass true, so Dispose disposes the HttpClient (and its handler) in
    /// every case.
    /// </summary>
    private readonly bool ownsClient;

    public WindowsSoftwareUpdateClient()
        : this(CreateHttpClient(), WindowsApplicationIdentity.UpdateEndpoint, ownsClient: true)
    {
    }

    public WindowsSoftwareUpdateClient(HttpMessageHandler handler, Uri? endpoint = null)
        : this(new HttpClient(handler, disposeHandler: true), endpoint ?? WindowsApplicationIdentity.UpdateEndpoint, ownsClient: true)
    {
        // Timeout and User-Agent are set here because the private constructor does not configure
        // the client; the default constructor gets the same settings through CreateHttpClient.
        ConfigureClient(httpClient);
    }

    private WindowsSoftwareUpdateClient(HttpClient client, Uri endpoint, bool ownsClient)
    {
        httpClient = client;
        this.endpoint = endpoint;
        this.ownsClient = ownsClient;
    }

    /// <summary>
    /// Returns null for an invalid current version or build, or for an endpoint outside the trusted
    /// one. The page fallback runs only when the protocol path returns null. The catch also
    /// swallows cancellation, so a cancelled check returns null instead of throwing.
    /// </summary>
    public async Task<WindowsSoftwareUpdateResult?> CheckAsync(WindowsSoftwareVersion current, CancellationToken cancellationToken = default)
    {
        try
        {
            if (!IsVersionValue(current.Version) || !IsVersionValue(current.Build) || !IsTrustedEndpoint(endpoint))
            {
                return null;
            }

            var protocolResult = await CheckProtocolAsync(current, cancellationToken);
            if (protocolResult is not null)
            {
                return protocolResult;
            }

            return await CheckWebsiteReleasePageAsync(current, cancellationToken);
        }
        catch
        {
            return null;
        }
    }

    private async Task<WindowsSoftwareUpdateResult?> CheckProtocolAsync(WindowsSoftwareVersion current, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, BuildRequestUri(current));
            request.Headers.CacheControl = new CacheControlHeaderValue
            {
                NoCache = true,
                NoStore = true,
            };
            request.Headers.Pragma.ParseAdd("no-cache");

            // ResponseHeadersRead lets the status and declared length be checked before any body
            // bytes are buffered.
            using var response = await httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);

            // With redirects disabled in the default handler, a 3xx reply fails here. A missing
            // Content-Length passes this test and is bounded by ReadBoundedAsync instead.
            if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentLength > MaximumResponseBytes)
            {
                return null;
            }

            var responseBytes = await ReadBoundedAsync(response.Content, cancellationToken);
            // Parse errors thrown by JsonDocument and oversize reads are caught below and become
            // null.
            return ParseAndValidate(responseBytes, current);
        }
        catch
        {
            return null;
        }
    }

    private async Task<WindowsSoftwareUpdateResult?> CheckWebsiteReleasePageAsync(
        WindowsSoftwareVersion current,
        CancellationToken cancellationToken)
    {
        try
        {
            var pageUri = WindowsApplicationIdentity.WebsiteReleasePageUri;
            if (!IsTrustedInstallPage(pageUri))
            {
                return null;
            }

            using var request = new HttpRequestMessage(HttpMethod.Get, pageUri);
            request.Headers.Accept.ParseAdd("text/html");
            request.Headers.CacheControl = new CacheControlHeaderValue
            {
                NoCache = true,
                NoStore = true,
            };
            request.Headers.Pragma.ParseAdd("no-cache");

            using var response = await httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);

            if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentLength > MaximumResponseBytes)
            {
                return null;
            }

            var responseBytes = await ReadBoundedAsync(response.Content, cancellationToken);
            if (!TryParseWindowsReleaseFromWebsiteHtml(responseBytes, out var release))
            {
                return null;
            }

            // Uses inequality, not ordering, so any difference from the page's version or build,
            // including an older one, reports an update.
            var updateAvailable = current.Version != release.Version || current.Build != release.Build;
            return new WindowsSoftwareUpdateResult(
                "website-windows-page",
                DateTimeOffset.UtcNow,
                updateAvailable,
                release.Version,
                release.Build,
                WindowsApplicationIdentity.InstallPageUri);
        }
        catch
        {
            return null;
        }
    }

    public void Dispose()
    {
        if (ownsClient)
        {
            httpClient.Dispose();
        }
    }

    /// <summary>
    /// UriBuilder keeps the endpoint's scheme, host and path and replaces only the query. The six
    /// pairs are joined with "&amp;", for example ending in
    /// currentVersion=2024.5.1&amp;currentBuild=37.
    /// </summary>
    private Uri BuildRequestUri(WindowsSoftwareVersion current)
    {
        var query = string.Join(
            "&",
            Pair("protocol", WindowsApplicationIdentity.UpdateQueryProtocol),
            Pair("appId", WindowsApplicationIdentity.AppId),
            Pair("platform", WindowsApplicationIdentity.UpdatePlatform),
            Pair("channel", WindowsApplicationIdentity.UpdateChannel),
            Pair("currentVersion", current.Version),
            Pair("currentBuild", current.Build));

        return new UriBuilder(endpoint)
        {
            Query = query,
        }.Uri;
    }

    /// <summary>
    /// Both name and value are percent-escaped, so the "/" in the protocol constant is sent as %2F.
    /// </summary>
    private static string Pair(string name, string value) => $"{Uri.EscapeDataString(name)}={Uri.EscapeDataString(value)}";

    private static WindowsSoftwareUpdateResult? ParseAndValidate(byte[] bytes, WindowsSoftwareVersion current)
    {
        // Trailing commas and comments are rejected, and nesting deeper than 8 throws. The
        // caller's catch turns that into null.
        using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions
        {
            AllowTrailingCommas = false,
            CommentHandling = JsonCommentHandling.Disallow,
            MaxDepth = 8,
        });

        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // Requires exactly eleven property names, each one from ExpectedResponseNames; an unknown
        // name or an extra property fails here.
        var names = root.EnumerateObject().Select(property => property.Name).ToArray();
        if (names.Length != ExpectedResponseNames.Count || names.Any(name => !ExpectedResponseNames.Contains(name)))
        {
            return null;
        }

        // Each field must exist with the right JSON kind and pass its check. The identity fields
        // must equal the constants, requestId must be within 96 UTF-8 bytes and checkedAt within
        // 64. The version and build must be within 32 bytes, and installPageURL must be the one
        // trusted page.
        if (!TryInt(root, "schemaVersion", out var schemaVersion)
            || schemaVersion != 1
            || !TryString(root, "protocol", out var protocol)
            || protocol != WindowsApplicationIdentity.UpdateResultProtocol
            || !TryString(root, "requestId", out var requestId)
            || !IsTextValue(requestId, 96)
            || !TryString(root, "checkedAt", out var checkedAtText)
            || !IsTextValue(checkedAtText, 64)
            || !DateTimeOffset.TryParse(checkedAtText, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var checkedAt)
            || !TryString(root, "appId", out var appId)
            || appId != WindowsApplicationIdentity.AppId
            || !TryString(root, "platform", out var platform)
            || platform != WindowsApplicationIdentity.UpdatePlatform
            || !TryString(root, "channel", out var channel)
            || channel != WindowsApplicationIdentity.UpdateChannel
            || !TryBoolean(root, "updateAvailable", out var updateAvailable)
            || !TryString(root, "latestVersion", out var latestVersion)
            || !IsVersionValue(latestVersion)
            || !TryString(root, "latestBuild", out var latestBuild)
            || !IsVersionValue(latestBuild)
            || !TryString(root, "installPageURL", out var installPageText)
            || !Uri.TryCreate(installPageText, UriKind.Absolute, out var installPageUri)
            || !IsTrustedInstallPage(installPageUri))
        {
            return null;
        }

        // The server's flag must agree with whether anything changed. For current 2024.5.1/37 and
        // latest 2024.5.1/38 it must be true, and for identical values it must be false; any
        // mismatch discards the reply.
        var semanticChange = current.Version != latestVersion || current.Build != latestBuild;
        if (updateAvailable != semanticChange)
        {
            return null;
        }

        return new WindowsSoftwareUpdateResult(
            requestId,
            checkedAt,
            updateAvailable,
            latestVersion,
            latestBuild,
            installPageUri);
    }

    /// <summary>
    /// Copies the body in 8 KiB chunks and throws once the total would pass 65,536 bytes. With
    /// 65,000 bytes held and 1,000 more read, 66,000 exceeds the cap and throws. Exactly 65,536
    /// bytes is allowed.
    /// </summary>
    private static async Task<byte[]> ReadBoundedAsync(HttpContent content, CancellationToken cancellationToken)
    {
        await using var stream = await content.ReadAsStreamAsync(cancellationToken);
        using var output = new MemoryStream();
        var buffer = new byte[8 * 1024];
        while (true)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(), cancellationToken);
            if (read == 0)
            {
                return output.ToArray();
            }

            if (output.Length + read > MaximumResponseBytes)
            {
                throw new InvalidDataException("软件更新响应过大。");
            }

            output.Write(buffer, 0, read);
        }
    }

    /// <summary>
    /// Redirects, cookies and credentials are turned off, so each request goes only to the URI it
    /// names and carries no stored identity. Gzip and deflate bodies are decompressed by the
    /// handler before ReadBoundedAsync counts them.
    /// </summary>
    private static HttpClient CreateHttpClient()
    {
        var client = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            Credentials = null,
            PreAuthenticate = false,
            UseCookies = false,
            UseDefaultCredentials = false,
        }, disposeHandler: true);
        ConfigureClient(client);
        return client;
    }

    private static void ConfigureClient(HttpClient client)
    {
        // A request that exceeds five seconds throws, which the callers' catch blocks turn into
        // null.
        client.Timeout = TimeSpan.FromSeconds(5);
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Ralvobex-Windows-Update/1");
    }

    private static bool IsTrustedEndpoint(Uri uri) =>
        uri.Scheme == Uri.UriSchemeHttps
        && uri.Host == "api.update-vendor.example"
        && uri.IsDefaultPort
        && uri.AbsolutePath == "/v1/app-updates/check"
        && string.IsNullOrEmpty(uri.UserInfo)
        && string.IsNullOrEmpty(uri.Fragment)
        && string.IsNullOrEmpty(uri.Query);

    /// <summary>
    /// The final AbsoluteUri comparison limits acceptance to the single InstallPage address. The
    /// earlier checks reject other schemes, hosts, ports, user info and fragments first.
    /// </summary>
    public static bool IsTrustedInstallPage(Uri uri) =>
        uri.Scheme == Uri.UriSchemeHttps
        && uri.Host == "update-vendor.example"
        && uri.IsDefaultPort
        && string.IsNullOrEmpty(uri.UserInfo)
        && string.IsNullOrEmpty(uri.Fragment)
        && uri.AbsoluteUri == WindowsApplicationIdentity.InstallPage;

    /// <summary>
    /// Group 1 takes a four-digit part and two one- or two-digit parts, and group 2 takes the build
    /// digits. For example, "windows-ARM64-Setup-2024.5.1-37.exe" gives "2024.5.1" and "37" because
    /// matching ignores case. Only the first match in the page is used.
    /// </summary>
    private static readonly Regex WindowsSetupReleasePattern = new(
        @"Windows-(?:x64|arm64)-Setup-([0-9]{4}\.[0-9]{1,2}\.[0-9]{1,2})-([0-9]+)\.exe",
        RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static bool TryParseWindowsReleaseFromWebsiteHtml(byte[] bytes, out WindowsSoftwareVersion release)
    {
        // On failure the out value stays an empty version and build.
        release = new WindowsSoftwareVersion(string.Empty, string.Empty);
        if (bytes.Length == 0 || bytes.Length > MaximumResponseBytes)
        {
            return false;
        }

        // HTML entities are decoded first and percent-escapes second, so a file name written as an
        // encoded link still matches the pattern.
        var html = System.Uri.UnescapeDataString(WebUtility.HtmlDecode(Encoding.UTF8.GetString(bytes)));
        var match = WindowsSetupReleasePattern.Match(html);
        if (!match.Success)
        {
            return false;
        }

        var version = match.Groups[1].Value;
        var build = match.Groups[2].Value;
        // Rejects captures over 32 UTF-8 bytes, which only a very long build number could reach.
        if (!IsVersionValue(version) || !IsVersionValue(build))
        {
            return false;
        }

        release = new WindowsSoftwareVersion(version, build);
        return true;
    }

    /// <summary>
    /// Ordinal comparison makes the field-name check case-sensitive, so "installPageUrl" would not
    /// match "installPageURL".
    /// </summary>
    private static readonly HashSet<string> ExpectedResponseNames = new(StringComparer.Ordinal)
    {
        "schemaVersion",
        "protocol",
        "requestId",
        "checkedAt",
        "appId",
        "platform",
        "channel",
        "updateAvailable",
        "latestVersion",
        "latestBuild",
        "installPageURL",
    };

    /// <summary>
    /// Requires non-empty text with no leading or trailing whitespace, at most maximumBytes in
    /// UTF-8 and no control characters. " 1.0" fails the trim test, and "1.0\n" fails both the trim
    /// and control-character tests.
    /// </summary>
    private static bool IsTextValue(string value, int maximumBytes) =>
        value.Length > 0
        && value == value.Trim()
        && Encoding.UTF8.GetByteCount(value) <= maximumBytes
        && !value.Any(char.IsControl);

    private static bool IsVersionValue(string value) => IsTextValue(value, 32);

    /// <summary>
    /// Only JSON string values pass. The assignment inside the expression stores the text, and the
    /// "is not null" test on it always holds.
    /// </summary>
    private static bool TryString(JsonElement root, string name, out string value)
    {
        value = string.Empty;
        return root.TryGetProperty(name, out var property)
            && property.ValueKind == JsonValueKind.String
            && (value = property.GetString() ?? string.Empty) is not null;
    }

    private static bool TryInt(JsonElement root, string name, out int value)
    {
        value = 0;
        // A non-numeric value makes TryGetInt32 throw InvalidOperationException, which the
        // protocol path's catch turns into null. A number outside the Int32 range returns false.
        return root.TryGetProperty(name, out var property) && property.TryGetInt32(out value);
    }

    private static bool TryBoolean(JsonElement root, string name, out bool value)
    {
        value = false;
        // Only the literals true and false are accepted; strings such as "true" and numbers fail.
        if (!root.TryGetProperty(name, out var property)
            || property.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
        {
            return false;
        }

        value = property.GetBoolean();
        return true;
    }
}

public sealed class WindowsSoftwareUpdateCoordinator : IDisposable
{
    private readonly WindowsSoftwareUpdateClient client;
    /// <summary>
    /// Holds keys of releases already returned by an automatic check.
    /// </summary>
    private readonly HashSet<string> automaticPrompts = new(StringComparer.Ordinal);
    /// <summary>
    /// 0 until the first automatic check begins, then 1 for the life of the coordinator.
    /// </summary>
    private int automaticCheckStarted;

    public WindowsSoftwareUpdateCoordinator(WindowsSoftwareUpdateClient? client = null)
    {
        this.client = client ?? new WindowsSoftwareUpdateClient();
    }

    /// <summary>
    /// Starts at most one launch check for this process and suppresses repeated
    /// prompts for the same advertised release.
    /// </summary>
    public async Task<WindowsSoftwareUpdateResult?> CheckAutomaticallyAsync(
        WindowsSoftwareVersion current,
        CancellationToken cancellationToken = default)
    {
        // Only the first call on this coordinator proceeds. Later calls return null even if that
        // first check failed or found nothing.
        if (Interlocked.Exchange(ref automaticCheckStarted, 1) != 0)
        {
            return null;
        }

        var result = await client.CheckAsync(current, cancellationToken);
        if (result is null || !result.UpdateAvailable)
        {
            return null;
        }

        // Length prefixes keep the version/build boundary unambiguous: version "2024.5.1" with
        // build "37" gives "8:2024.5.12:37".
        var key = $"{result.LatestVersion.Length}:{result.LatestVersion}{result.LatestBuild.Length}:{result.LatestBuild}";
        // Add returns false for a key already present, which suppresses a repeat prompt for that
        // release.
        return automaticPrompts.Add(key) ? result : null;
    }

    /// <summary>
    /// Manual checks bypass both the once-only flag and the prompt set, so every call reaches the
    /// server.
    /// </summary>
    public Task<WindowsSoftwareUpdateResult?> CheckManuallyAsync(
        WindowsSoftwareVersion current,
        CancellationToken cancellationToken = default) => client.CheckAsync(current, cancellationToken);

    /// <summary>
    /// Disposes the client even when it was passed in by the caller.
    /// </summary>
    public void Dispose() => client.Dispose();
}
