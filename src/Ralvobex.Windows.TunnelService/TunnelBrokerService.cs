/*
 * Runs a Windows service that takes one client at a time over an ACL-restricted named pipe. Each
 * client sends one JSON request line, and the service performs a connect, disconnect or status
 * operation on a VPN tunnel. OnStart launches the accept loop. OnStop and OnShutdown cancel the
 * loop and stop the Reality, Mieru and lightweight runtimes. A connect request is validated per
 * transport into a TunnelSpecification. ConnectAsync then tears down whatever is active and either
 * starts an in-process runtime or installs a WireGuard/AmneziaWG tunnel service from a
 * DPAPI-protected temporary file. Operations are serialized by OperationGate, and the active
 * session and runtimes live in static fields shared across requests.
 */
using System.IO.Pipes;
using System.ServiceProcess;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Ralvobex.Windows.Core;

namespace Ralvobex.Windows.TunnelService;

internal sealed partial class TunnelBrokerService : ServiceBase
{
    /// <summary>
    /// Clients open the pipe by this name. ProcessRequestAsync separately requires ProtocolVersion
    /// 2 inside the request body, so matching the pipe name alone is not enough.
    /// </summary>
    private const string PipeName = "RalvobexTunnelBroker.v2";

    /// <summary>
    /// Tunnel names pair with the service names below. Each service name is a runtime prefix, then
    /// "$", then the tunnel name. ConnectAsync polls that service name to learn when the installed
    /// tunnel is running.
    /// </summary>
    private const string WireGuardTunnelName = "ralvobex-wg";
    private const string AmneziaTunnelName = "ralvobex-awg";
    private const string LegacyTunnelName = "ralvobex";
    private const string WireGuardServiceName = "WireGuardTunnel$ralvobex-wg";
    private const string AmneziaServiceName = "AmneziaWGTunnel$ralvobex-awg";
    private const string LegacyServiceName = "WireGuardTunnel$ralvobex";
    private const string LightweightDnsRuleDisplayName = "Ralvobex Lightweight DNS";
    /// <summary>
    /// 98,304 is 96 × 1024. That is larger than the 65,536-character cap every connect validator
    /// puts on the configuration text itself.
    /// </summary>
    private const int MaximumRequestLength = 98_304;
    /// <summary>
    /// These fields are static so state outlives a single request. ConnectAsync disconnects
    /// everything before starting anything, so at most one of these should describe a live tunnel.
    /// activeSession is set only when an external tunnel service reaches the running state.
    /// </summary>
    private static ActiveTunnelSession? activeSession;
    private static LightweightTunnelRuntime? activeLightweightRuntime;
    private static MieruTunnelRuntime? activeMieruRuntime;
    private static ProxyTunnelRuntime? activeRealityRuntime;
    private static bool lightweightDnsPolicyConfigured;
    private const bool DomainDiagnosticsEnabled = false;
    /// <summary>
    /// OnStart creates both fields and StopListener clears them. A null token source therefore
    /// means the listener is not running.
    /// </summary>
    private CancellationTokenSource? stopping;
    private Task? listener;

    public TunnelBrokerService()
    {
        // CanShutdown makes the service receive OnShutdown at system shutdown, so tunnels are torn
        // down there as well as on an explicit stop.
        ServiceName = "RalvobexTunnelBroker";
        CanStop = true;
        CanShutdown = true;
        AutoLog = true;
    }

    protected override void OnStart(string[] args)
    {
        // The loop runs on a pool thread so OnStart returns promptly to the service control
        // manager. It keeps running until this token is cancelled.
        stopping = new CancellationTokenSource();
        listener = Task.Run(() => ListenAsync(stopping.Token));
    }

    protected override void OnStop() => StopListener();

    protected override void OnShutdown() => StopListener();

    /// <summary>
    /// Cancels the accept loop and waits up to 5 seconds for it to finish. It then disposes the
    /// token source and synchronously stops the three in-process runtimes, in the order Reality,
    /// Mieru, lightweight.
    /// </summary>
    private void StopListener()
    {
        // This makes a second call a no-op, for example OnShutdown arriving after OnStop already
        // ran, or a stop before any start.
        if (stopping is null)
        {
            return;
        }

        stopping.Cancel();
        try
        {
            // Wait rethrows a faulted loop's exception wrapped in an AggregateException. The catch
            // swallows it so teardown still proceeds.
            listener?.Wait(TimeSpan.FromSeconds(5));
        }
        catch
        {
        }
        stopping.Dispose();
        stopping = null;
        listener = null;
        try
        {
            // These are blocking calls because OnStop and OnShutdown must finish their work before
            // returning to the service control manager.
            StopRealityTunnelAsync(CancellationToken.None).GetAwaiter().GetResult();
            StopMieruTunnelAsync(CancellationToken.None).GetAwaiter().GetResult();
            StopLightweightTunnelAsync(CancellationToken.None).GetAwaiter().GetResult();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Does startup cleanup, then serves clients one after another. Each iteration creates a fresh
    /// single-instance pipe, waits for a client, handles one request and disposes the pipe. Any
    /// failure except shutdown cancellation is reported to the client if possible, and the loop
    /// keeps going.
    /// </summary>
    private static async Task ListenAsync(CancellationToken cancellationToken)
    {
        // Remove any proxy-only DNS policy left by an abrupt service crash before accepting
        // work.
        await TryRemoveLightweightDnsPolicyAsync(ignoreFailure: true);
        // This happens before the first request, like the DNS cleanup above. It recovers Mieru
        // proxy state left behind by an earlier process.
        MieruWindowsProxyController.RestoreStaleIfPresent();
        // The ACL is built once for all pipe instances. If the SID file is missing or malformed,
        // this throws and the loop never starts accepting.
        PipeSecurity pipeSecurity = CreatePipeSecurity();
        while (!cancellationToken.IsCancellationRequested)
        {
            // The pipe allows at most one server instance, uses byte mode and asynchronous I/O,
            // and has a 16,384-byte input buffer and an 8,192-byte output buffer. Only one client
            // can be connected at a time.
            NamedPipeServerStream pipe = NamedPipeServerStreamAcl.Create(
                PipeName,
                PipeDirection.InOut,
                1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                16_384,
                8_192,
                pipeSecurity);
            try
            {
                await pipe.WaitForConnectionAsync(cancellationToken);
                await ProcessRequestAsync(pipe, cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                // A refusal is written only when the client is still connected. The exception text
                // goes through SafeMessage before it is sent.
                if (pipe.IsConnected)
                {
                    try
                    {
                        await WriteResponseAsync(
                            pipe,
                            new BrokerResponse(false, SafeMessage(exception), null),
                            CancellationToken.None);
                    }
                    catch (IOException)
                    {
                        // The client has gone before its refusal; keep serving the next one.
                    }
                }
            }
            finally
            {
                // Disposing the pipe after every client frees the single allowed instance, so the
                // next iteration can create the pipe again.
                await pipe.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Builds the pipe ACL from a SID string in ProgramData\Ralvobex\Broker\authorized.sid, read as
    /// ASCII and trimmed. LocalSystem and Administrators get full control. That one SID gets only
    /// read/write. No other account has an allow entry.
    /// </summary>
    private static PipeSecurity CreatePipeSecurity()
    {
        string sidPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Ralvobex",
            "Broker",
            "authorized.sid");
        var authorized = new SecurityIdentifier(File.ReadAllText(sidPath, Encoding.ASCII).Trim());
        var pipeSecurity = new PipeSecurity();
        // Protecting the ACL drops inherited entries, so only the three rules added below decide
        // who can open the pipe.
        pipeSecurity.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        pipeSecurity.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl,
            System.Security.AccessControl.AccessControlType.Allow));
        pipeSecurity.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl,
            System.Security.AccessControl.AccessControlType.Allow));
        // ReadWrite lets this account exchange requests and responses but not change the pipe's
        // security.
        pipeSecurity.AddAccessRule(new PipeAccessRule(
            authorized,
            PipeAccessRights.ReadWrite,
            System.Security.AccessControl.AccessControlType.Allow));
        return pipeSecurity;
    }

    /// <summary>
    /// Reads one bounded JSON line and requires protocol version 2. It then runs the requested
    /// operation while holding OperationGate and writes the response. Failures after the version
    /// check are logged against the operation and rethrown, so ListenAsync sends the refusal.
    /// </summary>
    private static async Task ProcessRequestAsync(Stream pipe, CancellationToken cancellationToken)
    {
        // The first flag turns off the byte-order mark and the second makes invalid UTF-8 throw
        // instead of being replaced. leaveOpen is set because ListenAsync owns the pipe and the
        // response is written to it afterwards.
        using var reader = new StreamReader(pipe, new UTF8Encoding(false, true), false, 4096, leaveOpen: true);
        // A request body of JSON null deserializes to null, and the null-coalescing throw rejects
        // it.
        BrokerRequest request = JsonSerializer.Deserialize<BrokerRequest>(
            await ReadBoundedLineAsync(reader, cancellationToken), JsonOptions)
            ?? throw new InvalidOperationException("后台服务收到了空请求。");
        // A pre-v2 client can never match an active v2 service after update. Check the
        // structural version before serializing all operations.
        if (request.ProtocolVersion != 2)
        {
            throw new InvalidOperationException("客户端与后台服务版本不匹配，请重新安装最新版。");
        }
        // Start after request/schema validation so operation spans do not include
        // malformed, oversized, or pre-broker client failures.
        long requestStartedAt = System.Diagnostics.Stopwatch.GetTimestamp();
        try
        {
            await OperationGate.WaitAsync(cancellationToken);
            // The inner try starts only after the wait succeeds. Release therefore runs exactly
            // once per acquired slot, and a cancelled wait never releases.
            try
            {
                BrokerResponse response;
                switch (request.Operation)
                {
                    case "connect":
                        // Emit only bounded lifecycle metadata. The wire-request profile payload is
                        // not passed to diagnostics.
                        BrokerDiagnostics.ConnectStarted(
                            request.Transport!,
                            request.ProxyMode!,
                            request.LightweightKeywords?.Length ?? 0);
                        // Validation runs after ConnectStarted is logged. A rejected request is
                        // therefore recorded as started and then as failed by the handler below.
                        TunnelSpecification specification = ValidateConnectRequest(request);
                        // Configuration cannot be null here, because every transport validator
                        // rejects a null or blank configuration before returning.
                        await ConnectAsync(specification, request.Configuration!, cancellationToken);
                        // Health is measured after the connect and sent back to the client.
                        // RecordHealth marks this reading as coming from a connect.
                        BrokerRuntimeHealth connected = await GetRuntimeHealthAsync(cancellationToken);
                        RecordHealth(connected, connecting: true);
                        response = new BrokerResponse(true, null, connected);
                        BrokerDiagnostics.ConnectStartedRuntime(
                            specification.ProxyMode,
                            specification.LightweightKeywords.Length,
                            System.Diagnostics.Stopwatch.GetElapsedTime(requestStartedAt));
                        break;
                    case "disconnect":
                        await DisconnectAllAsync(cancellationToken);
                        // Disconnect answers with the fixed disconnected health rather than
                        // measuring the runtime again.
                        response = new BrokerResponse(true, null, DisconnectedHealth());
                        BrokerDiagnostics.Disconnected();
                        break;
                    case "status":
                        BrokerRuntimeHealth status = await GetRuntimeHealthAsync(cancellationToken);
                        RecordHealth(status, connecting: false);
                        response = new BrokerResponse(true, null, status);
                        break;
                    default:
                        throw new InvalidOperationException("后台服务拒绝了未知操作。");
                }
                // The response is written while the gate is still held, so the next operation
                // cannot start until this client has been answered.
                await WriteResponseAsync(pipe, response, cancellationToken);
            }
            finally
            {
                OperationGate.Release();
            }
        }
        catch (Exception exception) when (request is not null)
        {
            BrokerDiagnostics.RequestFailed(request.Operation!, exception);
            throw;
        }
    }

    /// <summary>
    /// Requires ConfigurationRevision to be non-blank, at most 160 characters long and free of
    /// control characters. It then checks the proxy mode before the transport, so an invalid mode
    /// is reported first. Finally it dispatches to the matching transport validator.
    /// </summary>
    private static TunnelSpecification ValidateConnectRequest(BrokerRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.ConfigurationRevision)
            || request.ConfigurationRevision.Length > 160
            || request.ConfigurationRevision.Any(char.IsControl))
        {
            throw new InvalidOperationException("VPN 配置版本无效。");
        }
        ValidatedProxyMode proxyMode = ValidateProxyMode(request.ProxyMode, request.LightweightKeywords);
        return request.Transport switch
        {
            "wireguard" => ValidateConfiguration(
                request.Configuration,
                "wireguard",
                "api.tunnel-gateway.example:443",
                WireGuardTunnelName,
                WireGuardServiceName,
                request.ConfigurationRevision,
                null,
                null,
                proxyMode),
            "amneziawg-3.1" when request.ProfileRevision is { Length: 71 } profileRevision
                    && profileRevision.StartsWith("sha256:", StringComparison.Ordinal)
                => ValidateConfiguration(
                    request.Configuration,
                    "amneziawg-3.1",
                    null,
                    AmneziaTunnelName,
                    AmneziaServiceName,
                    request.ConfigurationRevision,
                    profileRevision,
                    request.ProfileId,
                    proxyMode),
            "mieru-3" => ValidateMieruConfiguration(
                request.Configuration,
                request.ConfigurationRevision,
                request.ProfileRevision,
                proxyMode),
            "reality" => ValidateRealityConfiguration(
                request.Configuration,
                request.ConfigurationRevision,
                request.ProfileRevision,
                proxyMode),
            _ => throw new InvalidOperationException("VPN 传输协议无效。"),
        };
    }

    /// <summary>
    /// The Mieru configuration is JSON rather than INI. After size and NUL checks it is
    /// deserialized, and its embedded revisions must equal the request's. The profile is then
    /// checked together with its routing revision, and the result is a specification with a fixed
    /// tunnel address, DNS and MTU.
    /// </summary>
    private static TunnelSpecification ValidateMieruConfiguration(
        string? configuration,
        string? configurationRevision,
        string? profileRevision,
        ValidatedProxyMode proxyMode)
    {
        if (string.IsNullOrWhiteSpace(configuration)
            || configuration.Length > 65_536
            || configuration.IndexOf('\0') >= 0)
        {
            BrokerDiagnostics.ConfigurationRejected("mieru-3", "configuration");
            throw new InvalidOperationException("Mieru 配置内容无效。");
        }
        MieruBrokerConfiguration parsed;
        try
        {
            parsed = JsonSerializer.Deserialize<MieruBrokerConfiguration>(configuration, JsonOptions)
                ?? throw new JsonException();
        }
        catch (JsonException exception)
        {
            BrokerDiagnostics.ConfigurationRejected(
                "mieru-3",
                "format");
            throw new InvalidOperationException("Mieru 配置格式无效。", exception);
        }
        // The payload carries its own copies of both revisions. Ordinal equality with the
        // request's values ties the payload to what the client declared. Each mismatch is logged
        // under its own reason, even though the user sees one message.
        if (parsed.ConfigurationRevision != configurationRevision)
        {
            BrokerDiagnostics.ConfigurationRejected(
                "mieru-3",
                "configuration-revision");
            throw new InvalidOperationException("Mieru 配置版本或凭据绑定无效。");
        }
        if (parsed.Profile.ProfileRevision != profileRevision)
        {
            BrokerDiagnostics.ConfigurationRejected(
                "mieru-3",
                "profile-revision");
            throw new InvalidOperationException("Mieru 配置版本或凭据绑定无效。");
        }
        if (!MieruConfiguration.ValidateProfile(parsed.Profile, parsed.RoutingRevision))
        {
            BrokerDiagnostics.ConfigurationRejected("mieru-3", "profile");
            throw new InvalidOperationException("Mieru 配置版本或凭据绑定无效。");
        }
        return new TunnelSpecification(
            Transport: "mieru-3",
            TunnelName: "ralvobex-mieru",
            ServiceName: string.Empty,
            Endpoint: $"{parsed.Profile.Endpoint.Host}:{parsed.Profile.Endpoint.Port}",
            ConfigurationRevision: configurationRevision!,
            ProfileRevision: parsed.Profile.ProfileRevision,
            ProfileId: null,
            AwgDiagnostics: null,
            ProxyMode: proxyMode.Name,
            LightweightKeywords: proxyMode.Keywords,
            Address: "198.19.0.2/32",
            DnsAddress: "198.19.0.1",
            Mtu: 1280);
    }

    private static TunnelSpecification ValidateRealityConfiguration(
        string? configuration,
        string? configurationRevision,
        string? profileRevision,
        ValidatedProxyMode proxyMode)
    {
        if (string.IsNullOrWhiteSpace(configuration)
            || configuration.Length > 65_536
            || configuration.IndexOf('\0') >= 0)
        {
            BrokerDiagnostics.ConfigurationRejected("reality", "configuration");
            throw new InvalidOperationException("REALITY 配置内容无效。");
        }
        RealityBrokerConfiguration parsed;
        try
        {
            parsed = JsonSerializer.Deserialize<RealityBrokerConfiguration>(configuration, JsonOptions)
                ?? throw new JsonException();
        }
        catch (JsonException exception)
        {
            BrokerDiagnostics.ConfigurationRejected("reality", "format");
            throw new InvalidOperationException("REALITY 配置格式无效。", exception);
        }
        if (parsed.ConfigurationRevision != configurationRevision)
        {
            BrokerDiagnostics.ConfigurationRejected("reality", "configuration-revision");
            throw new InvalidOperationException("REALITY 配置版本或凭据绑定无效。");
        }
        if (parsed.Profile.ProfileRevision != profileRevision)
        {
            BrokerDiagnostics.ConfigurationRejected("reality", "profile-revision");
            throw new InvalidOperationException("REALITY 配置版本或凭据绑定无效。");
        }
        if (!RealityConfiguration.ValidateProfile(parsed.Profile))
        {
            BrokerDiagnostics.ConfigurationRejected("reality", "profile");
            throw new InvalidOperationException("REALITY 配置版本或凭据绑定无效。");
        }
        return new TunnelSpecification(
            Transport: "reality",
            TunnelName: "ralvobex-reality",
            ServiceName: string.Empty,
            Endpoint: $"{parsed.Profile.Endpoint.Host}:{parsed.Profile.Endpoint.Port}",
            ConfigurationRevision: configurationRevision!,
            ProfileRevision: parsed.Profile.ProfileRevision,
            ProfileId: null,
            AwgDiagnostics: null,
            ProxyMode: proxyMode.Name,
            LightweightKeywords: proxyMode.Keywords,
            Address: "198.19.0.3/32",
            DnsAddress: "198.19.0.1",
            Mtu: 1280);
    }

    /// <summary>
    /// Parses a WireGuard-style INI configuration under a strict allowlist. It then checks required
    /// keys, key formats, the endpoint, full-tunnel AllowedIPs and the MTU, plus the extra
    /// AmneziaWG keys when relevant. It also pulls the first IPv4 address and DNS entry for
    /// lightweight mode.
    /// </summary>
    private static TunnelSpecification ValidateConfiguration(
        string? configuration,
        string transport,
        string? requiredEndpoint,
        string tunnelName,
        string serviceName,
        string configurationRevision,
        string? profileRevision,
        string? profileId,
        ValidatedProxyMode proxyMode)
    {
        if (string.IsNullOrWhiteSpace(configuration)
            || configuration.Length > 65_536
            || configuration.IndexOf('\0') >= 0)
        {
            throw new InvalidOperationException("VPN 配置内容无效。");
        }
        bool isAmnezia = transport == "amneziawg-3.1";
        var interfaceFields = new HashSet<string>(["PrivateKey", "Address", "DNS", "MTU"], StringComparer.OrdinalIgnoreCase);
        if (isAmnezia)
        {
            interfaceFields.UnionWith([
                "Jc", "Jmin", "Jmax", "S1", "S2", "S3", "S4", "H1", "H2", "H3", "H4",
                "I1", "I2", "I3", "I4", "I5", "HeaderProtectionKey",
            ]);
        }
        var peerFields = new HashSet<string>(["PublicKey", "Endpoint", "AllowedIPs", "PersistentKeepalive"], StringComparer.OrdinalIgnoreCase);
        var section = "";
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Splitting on '\n' and trimming also strips a trailing '\r', so CRLF text parses the same
        // way as LF text.
        foreach (string rawLine in configuration.Split('\n'))
        {
            string line = rawLine.Trim();
            if (line.Length == 0)
            {
                continue;
            }
            if (line.Equals("[Interface]", StringComparison.OrdinalIgnoreCase))
            {
                // Removing the brackets keeps the header's casing. Composite keys still match
                // later lookups such as "Interface:PrivateKey" because the dictionary compares
                // case-insensitively.
                section = line[1..^1];
                continue;
            }
            if (line.Equals("[Peer]", StringComparison.OrdinalIgnoreCase))
            {
                section = line[1..^1];
                continue;
            }
            // A line with no '=' or an empty key is rejected, as is any line before the first
            // section header. Other bracketed headers and comment lines fail here or at the
            // allowlist below.
            int separator = line.IndexOf('=');
            if (separator <= 0 || section.Length == 0)
            {
                throw new InvalidOperationException("VPN 配置格式无效。");
            }
            string key = line[..separator].Trim();
            string value = line[(separator + 1)..].Trim();
            var allowed = section.Equals("Interface", StringComparison.OrdinalIgnoreCase)
                ? interfaceFields
                : section.Equals("Peer", StringComparison.OrdinalIgnoreCase) ? peerFields : null;
            // The composite key makes TryAdd reject a repeated key. For example, a second [Peer]
            // section's PublicKey collides with the first one and the configuration is refused.
            string composite = section + ":" + key;
            if (allowed is null || !allowed.Contains(key) || value.Length == 0
                || value.Any(char.IsControl) || !fields.TryAdd(composite, value))
            {
                throw new InvalidOperationException("VPN 配置包含不允许或重复的指令。");
            }
        }
        // DNS and PersistentKeepalive may be absent. The six keys listed here must all appear.
        foreach (string required in new[] { "Interface:PrivateKey", "Interface:Address", "Interface:MTU", "Peer:PublicKey", "Peer:Endpoint", "Peer:AllowedIPs" })
        {
            if (!fields.ContainsKey(required))
            {
                throw new InvalidOperationException("VPN 配置缺少必要字段。");
            }
        }
        if (!IsWireGuardKey(fields["Interface:PrivateKey"])
            || !IsWireGuardKey(fields["Peer:PublicKey"])
            || !ValidateVpnEndpoint(transport, fields["Peer:Endpoint"], requiredEndpoint))
        {
            BrokerDiagnostics.ConfigurationRejected(transport, "profile");
            throw new InvalidOperationException("VPN 端点或密钥绑定无效。");
        }
        string[] allowedIPs = fields["Peer:AllowedIPs"].Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (allowedIPs.Length != 2 || !allowedIPs.Contains("0.0.0.0/0", StringComparer.Ordinal)
            || !allowedIPs.Contains("::/0", StringComparer.Ordinal))
        {
            throw new InvalidOperationException("VPN 全局路由无效。");
        }
        // NumberStyles.None accepts digits only, with no sign or spaces. AmneziaWG must use
        // exactly 1280, while WireGuard accepts 576 to 9000. For example, "1420" passes for
        // WireGuard and is rejected for AmneziaWG.
        if (!int.TryParse(fields["Interface:MTU"], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int mtu)
            || (isAmnezia ? mtu != 1280 : mtu < 576 || mtu > 9000))
        {
            throw new InvalidOperationException("VPN MTU 无效。");
        }
        if (isAmnezia)
        {
            // I1 to I5 are allowed but optional. Every other AmneziaWG key listed here is
            // required.
            foreach (string required in new[] { "Interface:Jc", "Interface:Jmin", "Interface:Jmax", "Interface:S1", "Interface:S2", "Interface:S3", "Interface:S4", "Interface:H1", "Interface:H2", "Interface:H3", "Interface:H4", "Interface:HeaderProtectionKey" })
            {
                if (!fields.ContainsKey(required))
                {
                    throw new InvalidOperationException("增强协议配置缺少必要字段。");
                }
            }
            if (!IsWireGuardKey(fields["Interface:HeaderProtectionKey"]))
            {
                BrokerDiagnostics.ConfigurationRejected(transport, "profile");
                throw new InvalidOperationException("增强协议配置校验失败。");
            }
        }
        string? address = fields["Interface:Address"]
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(candidate => System.Net.IPAddress.TryParse(candidate.Split('/')[0], out var parsed)
                && parsed.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
        string? dns = fields.TryGetValue("Interface:DNS", out string? configuredDns)
            ? configuredDns.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault(candidate => System.Net.IPAddress.TryParse(candidate, out var parsed)
                    && parsed.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            : null;
        // Global mode accepts a null address or DNS. Lightweight mode needs both because it runs
        // its own IPv4 tunnel with its own DNS server.
        if (proxyMode.Name == "lightweight" && (address is null || dns is null))
        {
            throw new InvalidOperationException("轻量代理需要有效的 IPv4 隧道地址和 DNS 地址。");
        }
        return new TunnelSpecification(
            transport,
            tunnelName,
            serviceName,
            fields["Peer:Endpoint"],
            configurationRevision,
            profileRevision,
            profileId,
            isAmnezia ? BuildAwgDiagnostics(fields, profileId) : null,
            proxyMode.Name,
            proxyMode.Keywords,
            address,
            dns,
            mtu);
    }

    private static AwgDiagnosticProfile BuildAwgDiagnostics(
        IReadOnlyDictionary<string, string> fields,
        string? profileId) => new(
            ProfileId: profileId,
            Address: fields.TryGetValue("Interface:Address", out string? address) ? address : null,
            HasHeaderProtectionKey: fields.ContainsKey("Interface:HeaderProtectionKey"),
            Jc: ParseDiagnosticInteger(fields, "Interface:Jc"),
            Jmin: ParseDiagnosticInteger(fields, "Interface:Jmin"),
            Jmax: ParseDiagnosticInteger(fields, "Interface:Jmax"),
            S1: ParseDiagnosticInteger(fields, "Interface:S1"),
            S2: ParseDiagnosticInteger(fields, "Interface:S2"),
            S3: ParseDiagnosticInteger(fields, "Interface:S3"),
            S4: ParseDiagnosticInteger(fields, "Interface:S4"),
            H1: fields.TryGetValue("Interface:H1", out string? h1) ? h1 : null,
            H2: fields.TryGetValue("Interface:H2", out string? h2) ? h2 : null,
            H3: fields.TryGetValue("Interface:H3", out string? h3) ? h3 : null,
            H4: fields.TryGetValue("Interface:H4", out string? h4) ? h4 : null,
            I1: fields.TryGetValue("Interface:I1", out string? i1) ? i1 : null,
            I2: fields.TryGetValue("Interface:I2", out string? i2) ? i2 : null,
            I3: fields.TryGetValue("Interface:I3", out string? i3) ? i3 : null,
            I4: fields.TryGetValue("Interface:I4", out string? i4) ? i4 : null,
            I5: fields.TryGetValue("Interface:I5", out string? i5) ? i5 : null);

    /// <summary>
    /// Returns -1 when the key is absent or not plain digits, otherwise the value clamped to 0 to
    /// 65,535. For example, "70000" gives 65535, and "-5" gives -1 because None rejects a sign.
    /// </summary>
    private static int ParseDiagnosticInteger(
        IReadOnlyDictionary<string, string> fields,
        string key) => fields.TryGetValue(key, out string? value)
            && int.TryParse(
                value,
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out int parsed)
            ? Math.Clamp(parsed, 0, 65_535)
            : -1;

    /// <summary>
    /// A null required endpoint is valid only for AmneziaWG, where the endpoint must pass the
    /// node-endpoint check in TunnelConfiguration with the port list [51820]. Otherwise the
    /// endpoint must equal the required one exactly.
    /// </summary>
    private static bool ValidateVpnEndpoint(string transport, string endpoint, string? requiredEndpoint)
        => requiredEndpoint is null
            ? transport == "amneziawg-3.1"
                && TunnelConfiguration.IsTrustedNodeEndpoint(endpoint, [51_820])
            : endpoint == requiredEndpoint;

    /// <summary>
    /// "global" accepts a null or empty keyword list. "lightweight" needs 1 to MaximumKeywords
    /// entries, each shaped like a lowercase DNS label: 1 to 63 characters of a–z, 0–9 or '-', not
    /// starting or ending with '-', and no repeats. For example, ["news","my-site"] passes, while
    /// ["-x"], ["Ab"] and ["a","a"] are rejected.
    /// </summary>
    private static ValidatedProxyMode ValidateProxyMode(string? value, string[]? keywords)
    {
        if (value == "global")
        {
            if (keywords is { Length: > 0 })
            {
                throw new InvalidOperationException("全局代理不得携带轻量白名单。");
            }
            return new ValidatedProxyMode("global", []);
        }
        if (value != "lightweight" || keywords is null
            || keywords.Length is < 1 or > LightweightDomainPolicy.MaximumKeywords)
        {
            throw new InvalidOperationException("代理模式无效。");
        }
        var normalized = new List<string>(keywords.Length);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (string keyword in keywords)
        {
            if (keyword.Length is < 1 or > 63 || keyword[0] == '-' ||
                keyword[^1] == '-' || keyword.Any(character =>
                    (character < 'a' || character > 'z') && (character is < '0' or > '9') &&
                    character != '-') || keyword != keyword.ToLowerInvariant() || !seen.Add(keyword))
            {
                throw new InvalidOperationException("轻量代理白名单无效。");
            }
            normalized.Add(keyword);
        }
        return new ValidatedProxyMode("lightweight", [.. normalized]);
    }

    /// <summary>
    /// Always tears down the current tunnel first. Reality and Mieru are started in-process
    /// whatever the proxy mode. WireGuard or AmneziaWG in lightweight mode uses the lightweight
    /// runtime, and global mode installs a tunnel service through the external executable.
    /// </summary>
    private static async Task ConnectAsync(
        TunnelSpecification specification,
        string configuration,
        CancellationToken cancellationToken)
    {
        await DisconnectAllAsync(cancellationToken);
        RecordAwgStartupDiagnostic(specification);
        if (specification.Transport == "reality")
        {
            await StartRealityTunnelAsync(specification, configuration, cancellationToken);
            return;
        }
        if (specification.Transport == "mieru-3")
        {
            await StartMieruTunnelAsync(specification, configuration, cancellationToken);
            return;
        }
        if (specification.ProxyMode == "lightweight")
        {
            await StartLightweightTunnelAsync(specification, configuration, cancellationToken);
            return;
        }
        string? executable = specification.Transport == "amneziawg-3.1"
            ? LocateAmneziaExecutable()
            : LocateWireGuardExecutable();
        if (executable is null)
        {
            throw new InvalidOperationException(specification.Transport == "amneziawg-3.1"
                ? "未找到官方 AmneziaWG 运行时，请重新安装岁月穿梭。"
                : "未找到官方 WireGuard 运行时，请重新安装岁月穿梭。");
        }
        string directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Ralvobex",
            "Tunnel");
        Directory.CreateDirectory(directory);
        string configurationPath = Path.Combine(directory, specification.TunnelName + ".conf.dpapi");
        try
        {
            // The tunnel name is passed to Dpapi.Protect with the bytes. The plaintext
            // configuration is never written to disk.
            byte[] protectedConfiguration = Dpapi.Protect(
                Encoding.UTF8.GetBytes(configuration),
                specification.TunnelName);
            await File.WriteAllBytesAsync(configurationPath, protectedConfiguration, cancellationToken);
            File.SetAttributes(configurationPath, FileAttributes.Hidden | FileAttributes.Temporary);
            DateTimeOffset startedAt = DateTimeOffset.UtcNow;
            await RunAsync(executable, ["/installtunnelservice", configurationPath], [0], cancellationToken);
            // Polls up to 30 times with 250 ms between tries, roughly 7.5 seconds, until the
            // tunnel service runs. The session is recorded only on success.
            for (int attempt = 0; attempt < 30; attempt++)
            {
                if (await ServiceIsRunningAsync(specification.ServiceName, cancellationToken))
                {
                    activeSession = new ActiveTunnelSession(specification, startedAt);
                    return;
                }
                await Task.Delay(TimeSpan.FromMilliseconds(250), cancellationToken);
            }
            throw new InvalidOperationException("VPN 隧道未能在预期时间内启动。");
        }
        finally
        {
            // The protected file is removed on success, failure or cancellation. Its Hidden and
            // Temporary attributes are reset to Normal first, and then it is deleted.
            if (File.Exists(configurationPath))
            {
                File.SetAttributes(configurationPath, FileAttributes.Normal);
                File.Delete(configurationPath);
            }
        }
    }

    /// <summary>
    /// Logs the selected AmneziaWG profile shape and the runtime in use when a connect begins. The
    /// runtime is the bundled lightweight executable in lightweight mode, or the located AmneziaWG
    /// executable otherwise. Other transports, and AmneziaWG without diagnostics, are skipped.
    /// </summary>
    private static void RecordAwgStartupDiagnostic(TunnelSpecification specification)
    {
        if (specification.Transport != "amneziawg-3.1"
            || specification.AwgDiagnostics is not { } diagnostics)
        {
            return;
        }
        bool lightweight = specification.ProxyMode == "lightweight";
        string? executable = lightweight
            ? Path.Combine(AppContext.BaseDirectory, "Ralvobex.Windows.LightweightTunnel.exe")
            : LocateAmneziaExecutable();
        BrokerDiagnostics.AwgProfileSelected(
            specification.Endpoint,
            diagnostics.ProfileId,
            specification.ProfileRevision,
            specification.ConfigurationRevision,
            specification.ProxyMode,
            diagnostics.Address,
            specification.Mtu,
            diagnostics.HasHeaderProtectionKey,
            diagnostics.Jc,
            diagnostics.Jmin,
            diagnostics.Jmax,
            diagnostics.S1,
            diagnostics.S2,
            diagnostics.S3,
            diagnostics.S4,
            diagnostics.H1,
            diagnostics.H2,
            diagnostics.H3,
            diagnostics.H4,
            diagnostics.I1,
            diagnostics.I2,
            diagnostics.I3,
            diagnostics.I4,
            diagnostics.I5,
            lightweight ? "ralvobex-lightweight" : "official-amneziawg",
            RuntimeVersion(executable));
    }
}
