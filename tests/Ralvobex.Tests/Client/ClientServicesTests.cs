/*
 * Checks the client's HTTP API, its protected-file stores, the device identity and configuration
 * stores, and the latency probe, all against local resources. An in-process HttpListener on a free
 * loopback port stands in for the API, temp folders hold the stores, and TcpListeners serve the
 * probe. ApiServer records each request's method and path, Authorization, If-None-Match and body,
 * and answers from a dictionary with a 404 JSON error as fallback. Tests can therefore assert both
 * on what the client sent and on how it read the replies.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Ralvobex.Windows.Core;
using static Ralvobex.Tests.TestConfigurations;

namespace Ralvobex.Tests.Client;

public class ClientServicesTests
{
    /// <summary>A small HTTP server on 127.0.0.1 answering each "METHOD path" with a status, a body and headers.</summary>
    private sealed class ApiServer : IDisposable
    {
        private readonly HttpListener listener = new();
        /// <summary>
        /// One entry per request, appended by the serve loop in arrival order. Tests inspect it
        /// after their awaited calls have returned.
        /// </summary>
        public List<(string Request, string? Authorization, string? IfNoneMatch, string Body)> Seen { get; } = [];
        /// <summary>
        /// Keyed "METHOD /path" exactly as ServeAsync builds its key. Tests may replace an entry
        /// between calls to change the next answer.
        /// </summary>
        public Dictionary<string, (int Status, string Body)> Answers { get; } = [];
        public Uri Address { get; }

        public ApiServer()
        {
            // Uses a port that FreePort just released.
            var port = FreePort();
            Address = new Uri($"http://127.0.0.1:{port}/");
            listener.Prefixes.Add(Address.ToString());
            listener.Start();
            // The serve loop runs detached and ends when Dispose closes the listener.
            _ = Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // Closing the listener makes GetContextAsync throw, and returning here is how the
                // loop stops.
                try { context = await listener.GetContextAsync(); } catch { return; }
                // AbsolutePath drops any query string, so a request to /v1/client/account?x=1
                // still matches the key "GET /v1/client/account".
                var key = $"{context.Request.HttpMethod} {context.Request.Url!.AbsolutePath}";
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    Seen.Add((key, context.Request.Headers["Authorization"], context.Request.Headers["If-None-Match"], await reader.ReadToEndAsync()));
                }
                // Requests with no configured answer get 404 with a JSON error body, the shape the
                // client reads messages from.
                var (status, body) = Answers.GetValueOrDefault(key, (404, """{"error":"not_found","message":"接口不存在。"}"""));
                context.Response.StatusCode = status;
                // Every response, including 404 and 304, carries the quoted ETag "v2". The
                // whitelist test reads it back.
                context.Response.Headers["ETag"] = "\"v2\"";
                var bytes = Encoding.UTF8.GetBytes(body);
                // A 304 answer is sent without a body even when one is configured, as HTTP
                // requires for 304.
                if (status != 304) await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        }

        public void Dispose() => listener.Close();
    }

    /// <summary>
    /// Binding to port 0 lets the OS pick a free port, which is read back and released when the
    /// listener is disposed. Callers use it either to bind a server or as a port with nothing
    /// listening.
    /// </summary>
    private static int FreePort()
    {
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }

    /// <summary>
    /// Web defaults give camelCase names, the same shape the client's JSON uses.
    /// </summary>
    private static string Json(object value) => JsonSerializer.Serialize(value, new JsonSerializerOptions(JsonSerializerDefaults.Web));

    private static readonly ClientAccount Account = new("alice", "pro", DateTimeOffset.UtcNow, null, true, "active", false, DateTimeOffset.UtcNow);

    [Fact]
    public async Task LoginRegistrationAndDeviceSync()
    {
        using var server = new ApiServer();
        var installationId = Guid.NewGuid();
        var device = new ClientDevice(installationId.ToString("D"), "Windows", "PC", "10.0.1", "1.0.0", "1", "ready", "", "ready", true, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow);
        server.Answers["POST /v1/client/register"] = (201, Json(new RegistrationResponse("alice", "pro", DateTimeOffset.UtcNow, null, true, "注册成功")));
        server.Answers["POST /v1/client/login"] = (200, Json(new LoginResponse("token-1", DateTimeOffset.UtcNow.AddDays(1), Account)));
        server.Answers[$"PUT /v1/client/devices/{installationId:D}"] = (200, Json(new DeviceRegistrationResponse(device)));
        server.Answers[$"GET /v1/client/devices/{installationId:D}/configuration"] = (200, Json(Device(installationId)));
        // Raw bootstrap JSON that announces a proxy whitelist at revision 3 and its path.
        server.Answers["GET /v1/client/bootstrap"] = (200, """{"proxyWhitelist":{"revision":3,"path":"/v1/client/proxy-whitelist"}}""");
        var api = new ClientApi(server.Address);

        Assert.True((await api.BootstrapAsync()).ProxyWhitelist!.IsValid);
        await api.RegisterAsync(new RegistrationRequest("alice", "pw", "INVITE"));
        var login = await api.LoginAsync(new LoginRequest("alice", "pw"));
        var registered = await api.RegisterDeviceAsync(installationId, new DeviceRegistrationRequest("pub", "Windows", "PC", "10", "1", "1"), login.AccessToken);
        var configuration = await api.GetDeviceConfigurationAsync(installationId, login.AccessToken);

        Assert.Equal("alice", login.User.Username);
        Assert.True(registered.Device.ConfigurationReady);
        Assert.Equal(2, ServerNodeCatalog.AvailableNodes(configuration).Count);
        // The PUT device registration must carry the access token from the login answer as a
        // Bearer header.
        Assert.Equal("Bearer token-1", server.Seen.Single(item => item.Request.StartsWith("PUT")).Authorization);
        Assert.Contains("\"inviteCode\":\"INVITE\"", server.Seen.Single(item => item.Request.EndsWith("register")).Body);
        // The device registration body must not contain a transportPublicKeys field.
        Assert.DoesNotContain("transportPublicKeys", server.Seen.Single(item => item.Request.StartsWith("PUT")).Body);
    }

    [Fact]
    public async Task ErrorsCarryTheServersMessage()
    {
        using var server = new ApiServer();
        // A 401 answer; the next line sets up a 400 answer that names the offending field.
        server.Answers["GET /v1/client/account"] = (401, """{"error":"unauthorized","message":"登录已过期。"}""");
        server.Answers["POST /v1/client/register"] = (400, """{"error":"invite_invalid","message":"邀请码无效。","field":"inviteCode"}""");
        var api = new ClientApi(server.Address);

        var expired = await Assert.ThrowsAsync<ClientApiException>(() => api.CurrentAccountAsync("old"));
        var invalid = await Assert.ThrowsAsync<ClientApiException>(() => api.RegisterAsync(new RegistrationRequest("a", "b", "c")));

        // Only the 401 marks the exception as needing a new login. Both exceptions take their
        // Message from the server's "message" field.
        Assert.True(expired.IsAuthenticationRequired);
        Assert.Equal("登录已过期。", expired.Message);
        Assert.False(invalid.IsAuthenticationRequired);
        Assert.Equal("邀请码无效。", invalid.Message);
        // Nothing listens on a freshly freed port. A failed connection surfaces as
        // InvalidOperationException, not ClientApiException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new ClientApi(new Uri($"http://127.0.0.1:{FreePort()}/")).BootstrapAsync());
    }

    [Fact]
    public async Task ProxyWhitelistHonoursTheETag()
    {
        using var server = new ApiServer();
        var metadata = new ProxyWhitelistMetadata(3, "/v1/client/proxy-whitelist");
        server.Answers["GET /v1/client/proxy-whitelist"] = (200, Json(new CloudProxyWhitelist(1, 3, DateTimeOffset.UtcNow, [new("search", "搜索", 1, ["google"])])));
        var api = new ClientApi(server.Address);

        // The first fetch sends no ETag, gets a 200 with the whitelist, and keeps the server's
        // "v2" tag.
        var fresh = await api.GetProxyWhitelistAsync(metadata, null);
        // Switches the same route to 304 so the second fetch takes the not-modified path.
        server.Answers["GET /v1/client/proxy-whitelist"] = (304, "");
        var unchanged = await api.GetProxyWhitelistAsync(metadata, fresh.ETag);

        Assert.Equal(["google"], fresh.Snapshot!.MergedKeywords(3));
        Assert.Equal("\"v2\"", fresh.ETag);
        Assert.True(unchanged.NotModified);
        // Seen.Last is the second request, which must have sent the stored tag as If-None-Match.
        Assert.Equal("\"v2\"", server.Seen.Last().IfNoneMatch);
    }

    [Fact]
    public async Task StoresRoundTripThroughProtectedFiles()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        // Both credential stores write through one WindowsSecureStore over the same folder.
        var store = new WindowsSecureStore(directory);
        await new SessionCredentialStore(store).SaveAsync(new SessionCredential("token", DateTimeOffset.UnixEpoch));
        await new AccountCredentialStore(store).SaveAsync(new StoredAccountCredential("alice", "pw-秘密"));

        Assert.Equal("token", (await new SessionCredentialStore(store).LoadAsync())!.AccessToken);
        // A fresh WindowsSecureStore over the same folder still reads the password, so it persists
        // across instances.
        Assert.Equal("pw-秘密", (await new AccountCredentialStore(new WindowsSecureStore(directory)).LoadAsync())!.Password);
        // The raw bytes of account.dpapi must not contain the password prefix in plain UTF-8.
        Assert.DoesNotContain("pw-", Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(directory, "account.dpapi"))));
        await new AccountCredentialStore(store).ClearAsync();
        Assert.Null(await new AccountCredentialStore(store).LoadAsync());
    }

    [Fact]
    public async Task IdentitiesStayStableAcrossInstances()
    {
        var store = new WindowsSecureStore(Directory.CreateTempSubdirectory().FullName);
        var first = new DeviceIdentityStore(store);
        var identity = await first.LoadOrCreateAsync();
        // A second key pair, kept separately per node identifier.
        var amnezia = await first.LoadOrCreateAmneziaAsync("awg-tokyo-1");

        var second = new DeviceIdentityStore(store);
        Assert.Equal(identity, await second.LoadOrCreateAsync());
        Assert.Equal(amnezia, await second.LoadOrCreateAmneziaAsync("awg-tokyo-1"));
        // The AmneziaWG identity must differ from the main device identity, in both public and
        // private key.
        Assert.NotEqual(identity.PublicKey, amnezia.PublicKey);
        Assert.NotEqual(await second.GetPrivateKeyBase64Async(), await second.GetAmneziaPrivateKeyBase64Async("awg-tokyo-1"));
        // A decoded private key is 32 bytes long.
        Assert.Equal(32, Convert.FromBase64String(await second.GetPrivateKeyBase64Async()).Length);
    }

    [Fact]
    public async Task ConfigurationStoreKeepsOnlyThisInstallationsCacheAndPreferences()
    {
        var store = new DeviceConfigurationStore(new WindowsSecureStore(Directory.CreateTempSubdirectory().FullName));
        var installationId = Guid.NewGuid();
        await store.SaveAsync(Device(installationId));

        Assert.NotNull(await store.LoadAsync(installationId));
        Assert.Null(await store.LoadAsync(Guid.NewGuid()));
        // With nothing saved, the transport preference defaults to Reality.
        Assert.Equal(TunnelTransport.Reality, await store.LoadTransportPreferenceAsync());
        await store.SaveTransportPreferenceAsync(TunnelTransport.Mieru);
        await store.SaveProxyModePreferenceAsync(ProxyMode.Lightweight);
        await store.SaveServerNodePreferenceAsync("osaka");
        await store.SaveLightweightUserKeywordsAsync(["wiki", "news"]);
        await store.SaveCloudProxyWhitelistAsync(new CloudProxyWhitelist(1, 3, DateTimeOffset.UtcNow, []), "\"v2\"");
        // ClearAsync removes the cached device configuration only. The assertions below show the
        // preferences, user keywords and cached whitelist with its ETag all survive it.
        await store.ClearAsync();

        Assert.Null(await store.LoadAsync(installationId));
        Assert.Equal(TunnelTransport.Mieru, await store.LoadTransportPreferenceAsync());
        Assert.Equal(ProxyMode.Lightweight, await store.LoadProxyModePreferenceAsync());
        Assert.Equal("osaka", await store.LoadServerNodePreferenceAsync());
        Assert.Equal(["wiki", "news"], await store.LoadLightweightUserKeywordsAsync());
        Assert.Equal("\"v2\"", (await store.LoadCloudProxyWhitelistAsync())!.ETag);
    }

    [Fact]
    public async Task LatencyProbeMeasuresATcpConnect()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var probe = new ServerLatencyProbe();

        // A port with a listener yields a measurement.
        Assert.NotNull(await probe.MeasureAsync($"127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}", TunnelTransport.Reality, 2));
        // A port with nothing listening yields null.
        Assert.Null(await probe.MeasureAsync($"127.0.0.1:{FreePort()}", TunnelTransport.Reality, 1));
        // An address without a port also yields null rather than throwing.
        Assert.Null(await probe.MeasureAsync("no-port", TunnelTransport.Reality, 1));
    }
}
