using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text;
using Ralvobex.Windows.Core;

namespace Ralvobex.Windows.Client.Services;

internal enum TunnelRuntimeStatus
{
    Unavailable,
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
}

/// <summary>
/// ProxyMode and Transport are null when the tunnel is unavailable or disconnected, or when the
/// broker reports a name this client does not know.
/// </summary>
internal sealed record TunnelSnapshot(TunnelRuntimeStatus Status, ProxyMode? ProxyMode, TunnelTransport? Transport);

/// <summary>The client's side of the broker pipe: one JSON request line, one JSON response line.</summary>
internal sealed class WireGuardTunnelService
{
    /// <summary>
    /// A broker listening under any other name looks the same as one that is not running, because
    /// SendAsync returns null when it cannot connect.
    /// </summary>
    private const string PipeName = "RalvobexTunnelBroker.v2";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private sealed record BrokerRequest(
        string Operation,
        string? Transport = null,
        string? Configuration = null,
        string? ConfigurationRevision = null,
        string? ProfileRevision = null,
        string? ProfileId = null,
        string? ProxyMode = null,
        IReadOnlyList<string>? LightweightKeywords = null)
    {
        /// <summary>
        /// This is a public property, so it is serialized into every request alongside the
        /// operation.
        /// </summary>
        public int ProtocolVersion => 2;
    }

    private sealed record BrokerHealth(string State, string? Transport, string? ProxyMode);

    private sealed record BrokerResponse(bool Success, string? Error, BrokerHealth? Health);

    public Task ConnectAsync(
        TunnelConfiguration configuration,
        string privateKey,
        ProxyMode proxyMode,
        IReadOnlyList<string> cloudKeywords,
        IReadOnlyList<string> userKeywords,
        CancellationToken cancellationToken = default) =>
        SendConnectAsync(new BrokerRequest(
            "connect",
            configuration.Transport == TunnelTransport.WireGuard ? "wireguard" : "amneziawg-3.1",
            configuration.BuildWgQuick(privateKey),
            configuration.Source.ConfigurationRevision,
            configuration.ProfileRevision,
            configuration.ProfileId), proxyMode, cloudKeywords, userKeywords, cancellationToken);

    public Task ConnectMieruAsync(
        MieruConfiguration configuration,
        ProxyMode proxyMode,
        IReadOnlyList<string> cloudKeywords,
        IReadOnlyList<string> userKeywords,
        CancellationToken cancellationToken = default) =>
        SendConnectAsync(new BrokerRequest(
            "connect",
            "mieru-3",
            JsonSerializer.Serialize(new { configuration.ConfigurationRevision, configuration.RoutingRevision, configuration.Profile }, JsonOptions),
            configuration.ConfigurationRevision,
            configuration.Profile.ProfileRevision), proxyMode, cloudKeywords, userKeywords, cancellationToken);

    public Task ConnectRealityAsync(
        RealityConfiguration configuration,
        ProxyMode proxyMode,
        IReadOnlyList<string> cloudKeywords,
        IReadOnlyList<string> userKeywords,
        CancellationToken cancellationToken = default) =>
        SendConnectAsync(new BrokerRequest(
            "connect",
            "reality",
            JsonSerializer.Serialize(new { configuration.ConfigurationRevision, configuration.Profile }, JsonOptions),
            configuration.ConfigurationRevision,
            configuration.Profile.ProfileRevision), proxyMode, cloudKeywords, userKeywords, cancellationToken);

    public Task DisconnectAsync(CancellationToken cancellationToken = default) =>
        SendOrThrowAsync(new BrokerRequest("disconnect"), "后台服务未能断开连接。", cancellationToken);

    public async Task<TunnelSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
    {
        var response = await SendAsync(new BrokerRequest("status"), cancellationToken);
        // No response (broker unreachable, no answer line) and a failed response both report
        // Unavailable.
        if (response is not { Success: true, Health: { } health })
        {
            return new TunnelSnapshot(TunnelRuntimeStatus.Unavailable, null, null);
        }
        // Every state other than "connected" and "connecting", unknown ones included, maps to
        // Disconnected. Disconnecting is never produced here.
        var status = health.State switch
        {
            "connected" => TunnelRuntimeStatus.Connected,
            "connecting" => TunnelRuntimeStatus.Connecting,
            _ => TunnelRuntimeStatus.Disconnected,
        };
        if (status == TunnelRuntimeStatus.Disconnected)
        {
            return new TunnelSnapshot(status, null, null);
        }
        // Unknown transport or mode names become null rather than failing the whole snapshot.
        TunnelTransport? transport = health.Transport switch
        {
            "wireguard" => TunnelTransport.WireGuard,
            "amneziawg-3.1" => TunnelTransport.AmneziaWg,
            "mieru-3" => TunnelTransport.Mieru,
            "reality" => TunnelTransport.Reality,
            _ => null,
        };
        ProxyMode? proxyMode = health.ProxyMode switch
        {
            "global" => ProxyMode.Global,
            "lightweight" => ProxyMode.Lightweight,
            _ => null,
        };
        return new TunnelSnapshot(status, proxyMode, transport);
    }

    private async Task SendConnectAsync(
        BrokerRequest request,
        ProxyMode proxyMode,
        IReadOnlyList<string> cloudKeywords,
        IReadOnlyList<string> userKeywords,
        CancellationToken cancellationToken)
    {
        // Global mode sends an empty keyword list, not null. Lightweight mode sends cloud keywords
        // first and then user keywords, normalized, deduplicated and capped at 128.
        request = proxyMode == ProxyMode.Lightweight
            ? request with { ProxyMode = "lightweight", LightweightKeywords = LightweightDomainPolicy.EffectiveKeywords(cloudKeywords, userKeywords) }
            : request with { ProxyMode = "global", LightweightKeywords = [] };
        await SendOrThrowAsync(request, "后台服务拒绝了连接请求。", cancellationToken);
    }

    private static async Task SendOrThrowAsync(BrokerRequest request, string refusal, CancellationToken cancellationToken)
    {
        // A null response means the broker could not be reached or sent no line. The refusal text
        // is used only when the broker gives no error of its own.
        var response = await SendAsync(request, cancellationToken)
            ?? throw new InvalidOperationException("岁月穿梭后台服务未运行，请重新安装或重启电脑。");
        if (!response.Success)
        {
            throw new InvalidOperationException(response.Error ?? refusal);
        }
    }

    private static async Task<BrokerResponse?> SendAsync(BrokerRequest request, CancellationToken cancellationToken)
    {
        await using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            // Waits at most 2000 ms. A timeout, an I/O error or denied access returns null, so
            // callers treat the broker as not running; cancellation still throws.
            await pipe.ConnectAsync(2000, cancellationToken);
        }
        catch (Exception exception) when (exception is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
        // The protocol is line based, so the trailing newline ends the request.
        var line = JsonSerializer.Serialize(request, JsonOptions) + "\n";
        await pipe.WriteAsync(Encoding.UTF8.GetBytes(line), cancellationToken);
        await pipe.FlushAsync(cancellationToken);
        // leaveOpen because the pipe is disposed by its own await using. The encoding writes no
        // BOM.
        using var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, leaveOpen: true);
        var answer = await reader.ReadLineAsync(cancellationToken);
        // If the broker closes without writing a line, this returns null. A malformed line throws
        // JsonException.
        return answer is null ? null : JsonSerializer.Deserialize<BrokerResponse>(answer, JsonOptions);
    }
}
