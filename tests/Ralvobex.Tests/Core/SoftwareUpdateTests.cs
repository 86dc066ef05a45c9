/*
 * Tests the update-check client and coordinator against a fake HttpMessageHandler that counts
 * requests. Calls to api.update-vendor.example get the protocol JSON, any other host gets the
 * website HTML, and a null body becomes a 404. The cases cover a protocol answer, fallback to the
 * release page, refusal of an answer that contradicts itself, and the coordinator prompting
 * automatically only once.
 */
using System.Net;
using System.Text;
using Ralvobex.Windows.Core;

namespace Ralvobex.Tests.Core;

public class SoftwareUpdateTests
{
    private static readonly WindowsSoftwareVersion Current = new("2026.12.11", "1");

    private sealed class Server(string? protocolJson, string? websiteHtml) : HttpMessageHandler
    {
        public int Requests { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests++;
            // The request host alone decides which body is served.
            var body = request.RequestUri!.Host == "api.update-vendor.example" ? protocolJson : websiteHtml;
            return Task.FromResult(body is null
                ? new HttpResponseMessage(HttpStatusCode.NotFound)
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8) });
        }
    }

    /// <summary>
    /// The $$ raw string keeps single braces as JSON text, and only double braces interpolate. Only
    /// the update flag, version and build vary.
    /// </summary>
    private static string Answer(bool updateAvailable, string latestVersion = "2026.12.20", string latestBuild = "42") => $$"""
        {"schemaVersion":1,"protocol":"RALVOBEX-UPDATE-RESULT/1","requestId":"req-1","checkedAt":"2026-12-11T00:00:00Z",
         "appId":"com.example.ralvobex.windows.v1","platform":"Windows","channel":"team-testing","updateAvailable":{{(updateAvailable ? "true" : "false")}},
         "latestVersion":"{{latestVersion}}","latestBuild":"{{latestBuild}}","installPageURL":"https://update-vendor.example/software/suiyuechuansuo"}
        """;

    [Fact]
    public async Task ProtocolAnswerAnnouncesAnUpdate()
    {
        using var client = new WindowsSoftwareUpdateClient(new Server(Answer(true), null));

        var result = await client.CheckAsync(Current);

        Assert.NotNull(result);
        Assert.True(result.UpdateAvailable);
        Assert.Equal(("2026.12.20", "42", "req-1"), (result.LatestVersion, result.LatestBuild, result.RequestId));
    }

    [Fact]
    public async Task WebsiteReleasePageIsTheFallback()
    {
        using var client = new WindowsSoftwareUpdateClient(new Server(null, "<a href=\"/d/Ralvobex-Windows-x64-Setup-2026.12.11-1.exe\">下载</a>"));

        var result = await client.CheckAsync(Current);

        Assert.NotNull(result);
        Assert.False(result.UpdateAvailable);
        // With no protocol answer, the result comes from the page link, which names the same
        // version and build as Current. No update is found, and the request id marks the website
        // source.
        Assert.Equal("website-windows-page", result.RequestId);
    }

    [Fact]
    public async Task MismatchedAnswerIsRefused()
    {
        using var client = new WindowsSoftwareUpdateClient(new Server(Answer(false), null));

        // The answer lists a newer version and build than Current but says updateAvailable false,
        // and CheckAsync returns null for it.
        Assert.Null(await client.CheckAsync(Current));
    }

    [Fact]
    public async Task CoordinatorPromptsAutomaticallyOnce()
    {
        var server = new Server(Answer(true), null);
        using var coordinator = new WindowsSoftwareUpdateCoordinator(new WindowsSoftwareUpdateClient(server));

        Assert.NotNull(await coordinator.CheckAutomaticallyAsync(Current));
        // The second automatic check returns null, so the user is prompted only once.
        Assert.Null(await coordinator.CheckAutomaticallyAsync(Current));
        Assert.NotNull(await coordinator.CheckManuallyAsync(Current));
        // Two requests for three checks means the repeated automatic check did not reach the
        // server, while the manual check did.
        Assert.Equal(2, server.Requests);
    }
}
