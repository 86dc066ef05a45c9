/*
 * Starts the built broker once as a child process and drives it two ways: through the client's
 * WireGuardTunnelService, and through raw JSON lines on its named pipe. The tests then read back
 * what the broker left as files. The fixture authorizes the current Unix user's SID, points the
 * broker at a fresh folder through RALVOBEX_STUB_STATE, and puts the StubsDirectory first on PATH.
 * Service, NRPT, DNS, route and registry state therefore show up as files under that folder. All
 * tests share one broker process and one ProgramData folder. So each test sets up the tunnel state
 * it needs, and trigger files such as runtime-interface and runtime-error are removed in finally
 * blocks so later tests don't see them.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Ralvobex.Windows.Client.Services;
using Ralvobex.Windows.Core;
using static Ralvobex.Tests.TestConfigurations;

namespace Ralvobex.Tests.Broker;

/// <summary>The built broker, started as a process on its Windows stand-ins with a state folder of its own.</summary>
public sealed class BrokerProcess : IAsyncLifetime
{
    /// <summary>
    /// Set only once InitializeAsync has launched the broker, so DisposeAsync can be called even if
    /// startup never reached Process.Start.
    /// </summary>
    private Process? process;
    /// <summary>
    /// A new temp folder per fixture. It is handed to the broker as RALVOBEX_STUB_STATE, which
    /// StubState.Directory reads, and StateFile resolves its paths under it.
    /// </summary>
    public string State { get; } = Directory.CreateTempSubdirectory("ralvobex-state").FullName;
    /// <summary>
    /// Unlike State, this machine-wide CommonApplicationData/Ralvobex folder is not per fixture.
    /// The authorized SID, the Tunnel folder and Logs/broker.log all live here.
    /// </summary>
    public static string ProgramData => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ralvobex");

    public async Task InitializeAsync()
    {
        // The Broker folder must exist first, because File.WriteAllText does not create missing
        // directories.
        Directory.CreateDirectory(Path.Combine(ProgramData, "Broker"));
        // Takes the second tab-separated field of the "Uid:" line, the real UID. For
        // "Uid:\t1000\t1000\t1000\t1000" it yields "1000". This is the same parse WindowsIdentity
        // uses to build its User SID, so the SID written here matches the identity seen by
        // processes of the same user.
        var uid = File.ReadLines("/proc/self/status").First(line => line.StartsWith("Uid:")).Split('\t', StringSplitOptions.RemoveEmptyEntries)[1];
        File.WriteAllText(Path.Combine(ProgramData, "Broker", "authorized.sid"), "S-1-22-1-" + uid);
        // Reads the key/value pairs stamped on the test assembly as AssemblyMetadata attributes.
        // ToDictionary throws if a key appears twice.
        var metadata = typeof(BrokerProcess).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().ToDictionary(item => item.Key, item => item.Value!);
        var start = new ProcessStartInfo("dotnet", [Path.Combine(metadata["BrokerDirectory"], "RalvobexTunnelService.dll")]) { RedirectStandardOutput = true };
        start.Environment["RALVOBEX_STUB_STATE"] = State;
        // Prepending the StubsDirectory makes tools the broker starts by bare name resolve there
        // before any other PATH entry.
        start.Environment["PATH"] = metadata["StubsDirectory"] + Path.PathSeparator + start.Environment["PATH"];
        process = Process.Start(start)!;
        // Polls at most 100 times, 100 ms apart, until the client's snapshot stops reporting
        // Unavailable. If it never does, initialization still returns, and the tests fail on their
        // own assertions rather than here.
        for (var attempt = 0; attempt < 100 && (await new WireGuardTunnelService().GetSnapshotAsync()).Status == TunnelRuntimeStatus.Unavailable; attempt++)
        {
            await Task.Delay(100);
        }
    }

    public Task DisposeAsync()
    {
        // Kills the whole process tree so that processes the broker spawned end with it. Nothing
        // waits for the exit.
        process?.Kill(entireProcessTree: true);
        return Task.CompletedTask;
    }
}

/// <summary>
/// xUnit gives every class in the "broker" collection one shared BrokerProcess and runs those tests
/// one at a time, which the shared state folder depends on.
/// </summary>
[CollectionDefinition("broker")]
public sealed class BrokerCollection : ICollectionFixture<BrokerProcess>;

[Collection("broker")]
public class BrokerTests(BrokerProcess broker)
{
    /// <summary>
    /// A fixed 32-byte key whose bytes count down from 200 to 169, base64-encoded, so every connect
    /// sends the same private key.
    /// </summary>
    private static readonly string PrivateKey = Convert.ToBase64String(new byte[32].Select((_, i) => (byte)(200 - i)).ToArray());
    private readonly WireGuardTunnelService tunnel = new();

    /// <summary>
    /// Compares the whole snapshot record, so status, proxy mode and transport must all match.
    /// </summary>
    private async Task<TunnelSnapshot> ConnectedAsync(TunnelTransport transport, ProxyMode mode)
    {
        var snapshot = await tunnel.GetSnapshotAsync();
        Assert.Equal(new TunnelSnapshot(TunnelRuntimeStatus.Connected, mode, transport), snapshot);
        return snapshot;
    }

    /// <summary>
    /// Returns the trimmed file content under the broker's state folder, or null when the file is
    /// missing. The null lets tests assert that a service, rule or route was removed.
    /// </summary>
    private string? StateFile(params string[] path) => File.Exists(Path.Combine([broker.State, .. path])) ? File.ReadAllText(Path.Combine([broker.State, .. path])).Trim() : null;

    /// <summary>
    /// Connects to the broker pipe within 2 s and writes one web-cased JSON request ended by a
    /// newline. The broker reads requests line by line, so the newline matters. The pipe is
    /// returned still open, and the caller owns and disposes it.
    /// </summary>
    private static async Task<NamedPipeClientStream> SentAsync(object request)
    {
        var pipe = new NamedPipeClientStream(".", "RalvobexTunnelBroker.v2", PipeDirection.InOut);
        await pipe.ConnectAsync(2000);
        await pipe.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request, new JsonSerializerOptions(JsonSerializerDefaults.Web)) + "\n"));
        return pipe;
    }

    /// <summary>
    /// Reads exactly one response line. If the broker closes without writing one, "{}" is parsed
    /// and GetProperty("success") throws, which fails the test. Only refusals are expected here:
    /// success must be false and the error text is returned.
    /// </summary>
    private static async Task<string> RawAsync(object request)
    {
        await using var pipe = await SentAsync(request);
        var response = JsonDocument.Parse(await new StreamReader(pipe).ReadLineAsync() ?? "{}").RootElement;
        Assert.False(response.GetProperty("success").GetBoolean());
        return response.GetProperty("error").GetString()!;
    }

    [Fact]
    public async Task StatusAnswersWithTheRuntimeState()
    {
        // Earlier tests may have left a tunnel running on the shared broker, so this test
        // disconnects before checking the idle snapshot.
        await tunnel.DisconnectAsync();

        Assert.Equal(new TunnelSnapshot(TunnelRuntimeStatus.Disconnected, null, null), await tunnel.GetSnapshotAsync());
    }

    [Fact]
    public async Task WireGuardGlobalRunsTheOfficialTunnelService()
    {
        await tunnel.ConnectAsync(TunnelConfiguration.Validate(Device()), PrivateKey, ProxyMode.Global, ["google"], [], CancellationToken.None);

        await ConnectedAsync(TunnelTransport.WireGuard, ProxyMode.Global);
        Assert.Equal("running", StateFile("services", "WireGuardTunnel$ralvobex-wg"));
        // Directory.GetFiles throws if the Tunnel folder is missing. The assertion therefore needs
        // the folder to exist and hold no files once the service is running.
        Assert.Empty(Directory.GetFiles(Path.Combine(BrokerProcess.ProgramData, "Tunnel")));
    }

    [Fact]
    public async Task AmneziaGlobalReplacesTheWireGuardTunnel()
    {
        await tunnel.ConnectAsync(TunnelConfiguration.Validate(Device()), PrivateKey, ProxyMode.Global, [], [], CancellationToken.None);
        // Connects AmneziaWG while the WireGuard tunnel from the line above is still up.
        await tunnel.ConnectAsync(TunnelConfiguration.ValidateAmneziaIfAvailable(Device(), "osaka")!, PrivateKey, ProxyMode.Global, [], [], CancellationToken.None);

        await ConnectedAsync(TunnelTransport.AmneziaWg, ProxyMode.Global);
        Assert.Equal("running", StateFile("services", "AmneziaWGTunnel$ralvobex-awg"));
        // Null means the WireGuard service file is gone entirely, not merely marked as stopped.
        Assert.Null(StateFile("services", "WireGuardTunnel$ralvobex-wg"));
    }

    [Fact]
    public async Task LightweightSetsAndRemovesTheProxyOnlyDnsPolicy()
    {
        await tunnel.ConnectAsync(TunnelConfiguration.Validate(Device()), PrivateKey, ProxyMode.Lightweight, ["google"], ["wiki"], CancellationToken.None);

        await ConnectedAsync(TunnelTransport.WireGuard, ProxyMode.Lightweight);
        Assert.Equal("10.8.0.1", StateFile("nrpt", "Ralvobex Lightweight DNS"));
        await tunnel.DisconnectAsync();
        Assert.Null(StateFile("nrpt", "Ralvobex Lightweight DNS"));
    }

    [Fact]
    public async Task MieruAppliesAndRestoresTheSystemProxy()
    {
        await tunnel.ConnectMieruAsync(MieruConfiguration.ValidateIfAvailable(Device(), "tokyo")!, ProxyMode.Global, [], [], CancellationToken.None);

        await ConnectedAsync(TunnelTransport.Mieru, ProxyMode.Global);
        Assert.Contains("\"ProxyServer\": \"127.0.0.1:", StateFile("registry.json"));
        Assert.Contains("\"ProxyOverride\": \"api.shuttle-service.example;", StateFile("registry.json"));
        await tunnel.DisconnectAsync();
        Assert.DoesNotContain("ProxyServer", StateFile("registry.json"));
    }

    [Fact]
    public async Task RealityOnAVirtualInterfaceGetsItsDnsAddress()
    {
        // Names the runtime interface before connecting. The finally block removes the file even
        // if the connect throws, so later Reality connects don't see it.
        File.WriteAllText(Path.Combine(broker.State, "runtime-interface"), "ralvobex-reality");
        try
        {
            await tunnel.ConnectRealityAsync(RealityConfiguration.ValidateIfAvailable(Device(), "osaka")!, ProxyMode.Lightweight, ["google"], [], CancellationToken.None);
        }
        finally
        {
            File.Delete(Path.Combine(broker.State, "runtime-interface"));
        }

        await ConnectedAsync(TunnelTransport.Reality, ProxyMode.Lightweight);
        Assert.Equal("198.19.0.1", StateFile("dns", "ralvobex-reality"));
    }

    [Fact]
    public async Task ABypassRouteLeftBeforeTheConnectIsKeptAtDisconnect()
    {
        var reality = Reality() with { Endpoint = new DeviceRealityEndpoint("203.0.113.10", 443, "TCP") };
        // Changing the endpoint breaks the profile's hash binding. Recomputing ProfileRevision
        // from the canonical profile makes the edited profile validate again.
        reality = reality with { ProfileRevision = Hash(RealityConfiguration.CanonicalProfile(reality)) };
        var node = Node("tokyo", "东京");
        node = node with { Protocols = node.Protocols with { Reality = reality } };
        Directory.CreateDirectory(Path.Combine(broker.State, "routes"));
        // Plants a route file for the endpoint address before connecting, as if an earlier run had
        // left it.
        File.WriteAllText(Path.Combine(broker.State, "routes", "203.0.113.10_32"), "left by a crash");
        File.WriteAllText(Path.Combine(broker.State, "runtime-interface"), "ralvobex-reality");
        try
        {
            await tunnel.ConnectRealityAsync(RealityConfiguration.ValidateIfAvailable(Device(nodes: Nodes("tokyo", node)))!, ProxyMode.Global, [], [], CancellationToken.None);
        }
        finally
        {
            File.Delete(Path.Combine(broker.State, "runtime-interface"));
        }
        await ConnectedAsync(TunnelTransport.Reality, ProxyMode.Global);
        await tunnel.DisconnectAsync();

        // The broker did not create this route, so disconnecting must leave it and its original
        // content in place.
        Assert.Equal("left by a crash", StateFile("routes", "203.0.113.10_32"));
    }

    [Fact]
    public async Task DisconnectStopsEverything()
    {
        await tunnel.ConnectRealityAsync(RealityConfiguration.ValidateIfAvailable(Device())!, ProxyMode.Global, [], [], CancellationToken.None);
        await tunnel.DisconnectAsync();

        Assert.Equal(TunnelRuntimeStatus.Disconnected, (await tunnel.GetSnapshotAsync()).Status);
        Assert.DoesNotContain("ProxyServer", StateFile("registry.json"));
        // broker.log must record that the Reality runtime stopped.
        Assert.Contains("runtime-stopped transport=reality", File.ReadAllText(Path.Combine(BrokerProcess.ProgramData, "Logs", "broker.log")));
    }

    [Fact]
    public async Task BadRequestsAreRefusedWithTheServicesMessage()
    {
        var mieru = MieruConfiguration.ValidateIfAvailable(Device())!;
        var wgQuick = TunnelConfiguration.Validate(Device()).BuildWgQuick(PrivateKey);

        // A request with protocol version 1 gets the version-mismatch message.
        Assert.Equal("客户端与后台服务版本不匹配，请重新安装最新版。", await RawAsync(new { protocolVersion = 1, operation = "status" }));
        // An unknown operation under version 2 is refused with its own message.
        Assert.Equal("后台服务拒绝了未知操作。", await RawAsync(new { protocolVersion = 2, operation = "restart" }));
        // An unknown transport name is refused with the transport message.
        Assert.Equal("VPN 传输协议无效。", await RawAsync(new { protocolVersion = 2, operation = "connect", transport = "openvpn", configurationRevision = "c", proxyMode = "global" }));
        // Swapping the endpoint host inside otherwise valid wg-quick text is refused as a bad
        // endpoint or key binding.
        Assert.Equal("VPN 端点或密钥绑定无效。", await RawAsync(new { protocolVersion = 2, operation = "connect", transport = "wireguard", configurationRevision = "c", proxyMode = "global",
            configuration = wgQuick.Replace("api.tunnel-gateway.example:443", "api.vpn-gateway.example:443") }));
        // The outer configurationRevision is config-8 while the embedded configuration says
        // config-7. The broker refuses this, and the line below checks it logs
        // reason=configuration-revision.
        Assert.Equal("Mieru 配置版本或凭据绑定无效。", await RawAsync(new { protocolVersion = 2, operation = "connect", transport = "mieru-3", configurationRevision = "config-8", proxyMode = "global",
            profileRevision = mieru.Profile.ProfileRevision, configuration = JsonSerializer.Serialize(new { configurationRevision = "config-7", routingRevision = "routes-1", profile = mieru.Profile }, new JsonSerializerOptions(JsonSerializerDefaults.Web)) }));
        // A Lightweight connect with both keyword lists empty fails with the proxy-mode message.
        var lightweight = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            tunnel.ConnectAsync(TunnelConfiguration.Validate(Device()), PrivateKey, ProxyMode.Lightweight, [], [], CancellationToken.None));
        Assert.Equal("代理模式无效。", lightweight.Message);
        Assert.Contains("configuration-rejected transport=mieru-3 reason=configuration-revision", File.ReadAllText(Path.Combine(BrokerProcess.ProgramData, "Logs", "broker.log")));
    }

    [Fact]
    public async Task RuntimeErrorGivesItsCodedMessage()
    {
        // A runtime-error file makes the connect fail. The expected text carries code M05.
        File.WriteAllText(Path.Combine(broker.State, "runtime-error"), "ERROR|dial_probe|refused|3|1500");
        try
        {
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                tunnel.ConnectMieruAsync(MieruConfiguration.ValidateIfAvailable(Device())!, ProxyMode.Global, [], [], CancellationToken.None));
            Assert.Equal("Mieru TCP 服务器拒绝连接（M05）。", error.Message);
        }
        finally
        {
            File.Delete(Path.Combine(broker.State, "runtime-error"));
        }
        // After the failed connect the broker must report Disconnected, not a half-started tunnel.
        Assert.Equal(TunnelRuntimeStatus.Disconnected, (await tunnel.GetSnapshotAsync()).Status);
    }

    [Fact]
    public async Task ARefusalTheClientNoLongerWaitsForLeavesTheBrokerServing()
    {
        var mieru = MieruConfiguration.ValidateIfAvailable(Device())!;
        // The same coded runtime error as above, but this time the client never reads the broker's
        // answer.
        File.WriteAllText(Path.Combine(broker.State, "runtime-error"), "ERROR|dial_probe|refused|3|1500");
        try
        {
            // The client closes without reading the answer.
            await (await SentAsync(new { protocolVersion = 2, operation = "connect", transport = "mieru-3", configurationRevision = mieru.ConfigurationRevision, proxyMode = "global", profileRevision = mieru.Profile.ProfileRevision,
                configuration = JsonSerializer.Serialize(new { mieru.ConfigurationRevision, mieru.RoutingRevision, mieru.Profile }, new JsonSerializerOptions(JsonSerializerDefaults.Web)) })).DisposeAsync();

            // WaitAsync caps the wait at 10 s, so a broker that stopped serving fails the test
            // instead of hanging it.
            Assert.Equal(TunnelRuntimeStatus.Disconnected, (await tunnel.GetSnapshotAsync().WaitAsync(TimeSpan.FromSeconds(10))).Status);
        }
        finally
        {
            File.Delete(Path.Combine(broker.State, "runtime-error"));
        }
    }
}
