/*
 * Wraps the account service's HTTP endpoints. Each typed call passes a path, an optional JSON body
 * and an optional bearer token to SendAsync. SendAsync sends through SendRawAsync, which maps
 * transport and status errors, and then decodes the reply with ReadAsync. Network failures and
 * timeouts become InvalidOperationException. Any other non-success status except 304 becomes
 * ClientApiException, carrying the server's message and code when its body parses. The whitelist
 * fetch calls SendRawAsync directly, so it can send If-None-Match and tell a 304 apart from new
 * content.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Ralvobex.Windows.Core;

public sealed record ClientBootstrapResponse(ProxyWhitelistMetadata? ProxyWhitelist);

/// <summary>
/// Message and Code come from the server's error body when it parses. StatusCode is always set, and
/// a 401 marks the session as needing a new login.
/// </summary>
public sealed class ClientApiException(string message, HttpStatusCode statusCode, string? code = null) : Exception(message)
{
    public HttpStatusCode StatusCode { get; } = statusCode;
    public string? Code { get; } = code;
    public bool IsAuthenticationRequired => StatusCode == HttpStatusCode.Unauthorized;
}

/// <summary>The account service's HTTP API under /v1/client.</summary>
public sealed class ClientApi(Uri baseAddress)
{
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive matching. These options are
    /// used both to write request bodies and to read responses.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Relative paths resolve against baseAddress. A request still pending after 20 seconds is
    /// cancelled, and SendRawAsync reports that as the connection-failure message.
    /// </summary>
    private readonly HttpClient httpClient = new() { BaseAddress = baseAddress, Timeout = TimeSpan.FromSeconds(20) };

    public Task<ClientBootstrapResponse> BootstrapAsync() =>
        SendAsync<ClientBootstrapResponse>(HttpMethod.Get, "/v1/client/bootstrap", null, null);

    public Task<LoginResponse> LoginAsync(LoginRequest request) =>
        SendAsync<LoginResponse>(HttpMethod.Post, "/v1/client/login", request, null);

    public Task<RegistrationResponse> RegisterAsync(RegistrationRequest request) =>
        SendAsync<RegistrationResponse>(HttpMethod.Post, "/v1/client/register", request, null);

    public Task<CurrentAccountResponse> CurrentAccountAsync(string accessToken) =>
        SendAsync<CurrentAccountResponse>(HttpMethod.Get, "/v1/client/account", null, accessToken);

    /// <summary>
    /// The reply body is ignored. A 204 or zero-length reply returns default without any decoding.
    /// </summary>
    public Task DeleteSessionAsync(string accessToken) =>
        SendAsync<JsonElement?>(HttpMethod.Delete, "/v1/client/session", null, accessToken);

    public Task<DeviceRegistrationResponse> RegisterDeviceAsync(Guid installationId, DeviceRegistrationRequest request, string accessToken) =>
        SendAsync<DeviceRegistrationResponse>(HttpMethod.Put, $"/v1/client/devices/{installationId:D}", request, accessToken);

    public Task<DeviceConfiguration> GetDeviceConfigurationAsync(Guid installationId, string accessToken) =>
        SendAsync<DeviceConfiguration>(HttpMethod.Get, $"/v1/client/devices/{installationId:D}/configuration", null, accessToken);

    public async Task<ProxyWhitelistFetchResult> GetProxyWhitelistAsync(ProxyWhitelistMetadata metadata, string? etag)
    {
        // Invalid metadata throws before any request is sent.
        if (!metadata.IsValid)
        {
            throw new InvalidOperationException("网站白名单地址无效。");
        }
        using var request = new HttpRequestMessage(HttpMethod.Get, metadata.Path);
        if (!string.IsNullOrWhiteSpace(etag))
        {
            // TryAddWithoutValidation passes the stored ETag through unparsed, including its
            // quotes or weak prefix.
            request.Headers.TryAddWithoutValidation("If-None-Match", etag);
        }
        using var response = await SendRawAsync(request);
        var newETag = response.Headers.ETag?.ToString();
        if (response.StatusCode == HttpStatusCode.NotModified)
        {
            // No body is read on 304. The caller's own ETag comes back with the not-modified flag
            // and a null snapshot, so the cached copy stays in use.
            return new ProxyWhitelistFetchResult(null, etag, true);
        }
        var snapshot = await ReadAsync<CloudProxyWhitelist>(response);
        // The new ETag may be null when the server sends none. The snapshot is then stored without
        // a validator.
        return new ProxyWhitelistFetchResult(snapshot, newETag, false);
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, string? accessToken)
    {
        using var request = new HttpRequestMessage(method, path);
        if (body is not null)
        {
            // Serializing by the runtime type, not the declared object type, keeps every property
            // of the concrete request record.
            request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions);
        }
        if (accessToken is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
        using var response = await SendRawAsync(request);
        return await ReadAsync<T>(response);
    }

    /// <summary>
    /// Only 2xx and 304 responses are returned, and the caller then owns and disposes them. Any
    /// other status is disposed here after its error body has been read.
    /// </summary>
    private async Task<HttpResponseMessage> SendRawAsync(HttpRequestMessage request)
    {
        HttpResponseMessage response;
        try
        {
            response = await httpClient.SendAsync(request);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            throw new InvalidOperationException("无法连接服务器，请检查网络后重试。", exception);
        }
        if (response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.NotModified)
        {
            return response;
        }
        using (response)
        {
            ApiErrorBody? error = null;
            try
            {
                // If the body is not valid JSON, error stays null and the generic message is used
                // with the numeric status, for example "（502）" for a gateway error.
                error = await response.Content.ReadFromJsonAsync<ApiErrorBody>(JsonOptions);
            }
            catch (JsonException)
            {
            }
            throw new ClientApiException(
                string.IsNullOrWhiteSpace(error?.Message) ? $"服务器暂时无法处理请求（{(int)response.StatusCode}）。" : error.Message,
                response.StatusCode,
                error?.Code);
        }
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response)
    {
        // A 204 or a declared length of 0 returns default, which is null for reference types. A
        // reply with unknown length is still decoded, and a JSON null there fails as an empty
        // response.
        if (response.StatusCode == HttpStatusCode.NoContent || response.Content.Headers.ContentLength == 0)
        {
            return default!;
        }
        try
        {
            return await response.Content.ReadFromJsonAsync<T>(JsonOptions)
                ?? throw new InvalidOperationException("服务器返回了空响应。");
        }
        catch (JsonException exception)
        {
            throw new InvalidOperationException("服务器响应格式无效。", exception);
        }
    }
}
