/*
 * Persists values as DPAPI-encrypted JSON files named name.dpapi in a per-user folder. Typed
 * stores sit on top of WindowsSecureStore, each under a fixed name: the session and account
 * credentials, the device identity, and the device configuration with its preferences.
 * DeviceIdentityStore creates the installation id and X25519 keys on first use and saves them, and
 * a semaphore keeps its load-modify-save cycles apart. DeviceConfigurationStore keeps all user
 * preferences in one shared dictionary file and validates each value on load, falling back to
 * defaults.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Ralvobex.Windows.Core;

/// <summary>Per-user files protected with DPAPI under LocalApplicationData\Ralvobex.</summary>
public sealed class WindowsSecureStore(string? directory = null)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Defaults to LocalApplicationData\Ralvobex, which is per user. A caller-supplied directory
    /// replaces it entirely.
    /// </summary>
    public string Directory { get; } = directory ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralvobex");

    public async Task<T?> LoadAsync<T>(string name)
    {
        var path = PathOf(name);
        // A missing file yields default, so a first run reads as "nothing saved" rather than an
        // error.
        if (!File.Exists(path))
        {
            return default;
        }
        // Decryption errors are not caught. A file protected by another user, or a corrupt file,
        // throws InvalidOperationException from Dpapi.
        var bytes = Dpapi.Unprotect(await File.ReadAllBytesAsync(path));
        try
        {
            return JsonSerializer.Deserialize<T>(bytes, JsonOptions);
        }
        catch (JsonException)
        {
            // Unparseable JSON after decryption is treated like a missing value.
            return default;
        }
        finally
        {
            // The decrypted plaintext is zeroed whether or not deserialization succeeded.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Writes the encrypted bytes to a .tmp sibling and then moves it over the real file. A failed
    /// write therefore leaves the previous file intact.
    /// </summary>
    public async Task SaveAsync<T>(string name, T value)
    {
        System.IO.Directory.CreateDirectory(Directory);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions);
        var temporary = PathOf(name) + ".tmp";
        // The description "Ralvobex name" is stored inside the DPAPI blob. It is not part of the
        // key.
        await File.WriteAllBytesAsync(temporary, Dpapi.Protect(bytes, "Ralvobex " + name));
        // The plaintext JSON buffer is cleared once its encrypted copy is on disk.
        CryptographicOperations.ZeroMemory(bytes);
        File.Move(temporary, PathOf(name), overwrite: true);
    }

    public Task DeleteAsync(string name)
    {
        // File.Delete does nothing for a file that does not exist, so clearing an unsaved store
        // succeeds.
        File.Delete(PathOf(name));
        return Task.CompletedTask;
    }

    private string PathOf(string name) => Path.Combine(Directory, name + ".dpapi");
}

public sealed record StoredAccountCredential(string Username, string Password);

public sealed class SessionCredentialStore(WindowsSecureStore store)
{
    public Task<SessionCredential?> LoadAsync() => store.LoadAsync<SessionCredential>("session");
    public Task SaveAsync(SessionCredential credential) => store.SaveAsync("session", credential);
    public Task ClearAsync() => store.DeleteAsync("session");
}

public sealed class AccountCredentialStore(WindowsSecureStore store)
{
    public Task<StoredAccountCredential?> LoadAsync() => store.LoadAsync<StoredAccountCredential>("account");
    public Task SaveAsync(StoredAccountCredential credential) => store.SaveAsync("account", credential);
    public Task ClearAsync() => store.DeleteAsync("account");
}

public sealed record DeviceIdentity(Guid InstallationId, string PublicKey);

/// <summary>The device's X25519 identities: one for WireGuard and one per AmneziaWG profile.</summary>
public sealed class DeviceIdentityStore(WindowsSecureStore store)
{
    /// <summary>
    /// Holds the installation id, the base64 WireGuard private key and one base64 private key per
    /// AmneziaWG profile id.
    /// </summary>
    private sealed record StoredIdentity(Guid InstallationId, string PrivateKey, Dictionary<string, string> AmneziaPrivateKeys);

    /// <summary>
    /// Serializes every load-or-create cycle in this instance. Without it, two first calls could
    /// each generate a different identity and one would overwrite the other.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    public async Task<DeviceIdentity> LoadOrCreateAsync()
    {
        var stored = await LoadOrCreateStoredAsync(null);
        return new DeviceIdentity(stored.InstallationId, PublicKeyOf(stored.PrivateKey));
    }

    public async Task<DeviceIdentity> LoadOrCreateAmneziaAsync(string profileId)
    {
        var stored = await LoadOrCreateStoredAsync(profileId);
        // LoadOrCreateStoredAsync has ensured this profile's key exists, so the indexer cannot
        // miss.
        return new DeviceIdentity(stored.InstallationId, PublicKeyOf(stored.AmneziaPrivateKeys[profileId]));
    }

    public async Task<string> GetPrivateKeyBase64Async() => (await LoadOrCreateStoredAsync(null)).PrivateKey;

    public async Task<string> GetAmneziaPrivateKeyBase64Async(string profileId) =>
        (await LoadOrCreateStoredAsync(profileId)).AmneziaPrivateKeys[profileId];

    private async Task<StoredIdentity> LoadOrCreateStoredAsync(string? amneziaProfileId)
    {
        await gate.WaitAsync();
        try
        {
            var stored = await store.LoadAsync<StoredIdentity>("device-identity");
            var changed = stored is null;
            // On the first run a fresh GUID and WireGuard key are created. The flag set above
            // makes sure they are saved.
            stored ??= new StoredIdentity(Guid.NewGuid(), NewPrivateKey(), new Dictionary<string, string>(StringComparer.Ordinal));
            // An AmneziaWG key is created only the first time its profile id is asked for. Later
            // calls reuse the saved key.
            if (amneziaProfileId is not null && !stored.AmneziaPrivateKeys.ContainsKey(amneziaProfileId))
            {
                stored.AmneziaPrivateKeys[amneziaProfileId] = NewPrivateKey();
                changed = true;
            }
            if (changed)
            {
                // The file is rewritten only when something was generated, so plain reads do not
                // touch the disk.
                await store.SaveAsync("device-identity", stored);
            }
            return stored;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Draws a 32-byte X25519 private key from BouncyCastle's SecureRandom and stores it as base64.
    /// </summary>
    private static string NewPrivateKey() =>
        Convert.ToBase64String(new X25519PrivateKeyParameters(new SecureRandom()).GetEncoded());

    /// <summary>
    /// Derives the public key from the stored private key on every call, so only the private key
    /// needs persisting.
    /// </summary>
    private static string PublicKeyOf(string privateKey) =>
        Convert.ToBase64String(new X25519PrivateKeyParameters(Convert.FromBase64String(privateKey)).GeneratePublicKey().GetEncoded());
}

/// <summary>The cached device configuration, the cloud whitelist and the user's connection preferences.</summary>
public sealed class DeviceConfigurationStore(WindowsSecureStore store)
{
    private const string TransportKey = "production-device.transport.v1";
    private const string ProxyModeKey = "production-device.proxy-mode.v1";
    private const string KeywordsKey = "production-device.lightweight-keywords.v1";

    public async Task<DeviceConfiguration?> LoadAsync(Guid installationId)
    {
        var configuration = await store.LoadAsync<DeviceConfiguration>("device-configuration");
        // The cache is used only when its InstallationId parses as a GUID equal to the current
        // identity. Configuration saved for another identity, or with an unreadable id, reads as
        // none.
        return configuration is not null && Guid.TryParse(configuration.InstallationId, out var cached) && cached == installationId
            ? configuration
            : null;
    }

    public Task SaveAsync(DeviceConfiguration configuration) => store.SaveAsync("device-configuration", configuration);

    public Task ClearAsync() => store.DeleteAsync("device-configuration");

    /// <summary>
    /// A missing or unknown value falls back to Reality. IsDefined also rejects numeric text such
    /// as "99", which Enum.TryParse would otherwise accept.
    /// </summary>
    public async Task<TunnelTransport> LoadTransportPreferenceAsync() =>
        Enum.TryParse<TunnelTransport>(await LoadPreferenceAsync(TransportKey), out var transport) && Enum.IsDefined(transport)
            ? transport
            : TunnelTransport.Reality;

    public Task SaveTransportPreferenceAsync(TunnelTransport transport) => SavePreferenceAsync(TransportKey, transport.ToString());

    /// <summary>
    /// A missing or invalid stored mode falls back to Global.
    /// </summary>
    public async Task<ProxyMode> LoadProxyModePreferenceAsync() =>
        Enum.TryParse<ProxyMode>(await LoadPreferenceAsync(ProxyModeKey), out var mode) && Enum.IsDefined(mode) ? mode : ProxyMode.Global;

    public Task SaveProxyModePreferenceAsync(ProxyMode mode) => SavePreferenceAsync(ProxyModeKey, mode.ToString());

    /// <summary>
    /// The stored id goes through the catalog's normalizer, so an unusable id can come back as
    /// null.
    /// </summary>
    public async Task<string?> LoadServerNodePreferenceAsync() =>
        ServerNodeCatalog.NormalizeId(await LoadPreferenceAsync(ServerNodeCatalog.PreferenceKey));

    public Task SaveServerNodePreferenceAsync(string nodeId) => SavePreferenceAsync(ServerNodeCatalog.PreferenceKey, nodeId);

    public async Task<IReadOnlyList<string>> LoadLightweightUserKeywordsAsync() =>
        LightweightDomainPolicy.NormalizeUserKeywords((await LoadPreferenceAsync(KeywordsKey) ?? string.Empty).Split('\n'));

    public Task SaveLightweightUserKeywordsAsync(IReadOnlyList<string> keywords) =>
        SavePreferenceAsync(KeywordsKey, string.Join('\n', LightweightDomainPolicy.NormalizeUserKeywords(keywords)));

    public Task<CachedCloudProxyWhitelist?> LoadCloudProxyWhitelistAsync() =>
        store.LoadAsync<CachedCloudProxyWhitelist>("cloud-proxy-whitelist");

    public Task SaveCloudProxyWhitelistAsync(CloudProxyWhitelist snapshot, string? etag) =>
        store.SaveAsync("cloud-proxy-whitelist", new CachedCloudProxyWhitelist(snapshot, etag ?? string.Empty));

    /// <summary>
    /// Every preference lives in the single "preferences" dictionary. A missing file or key yields
    /// null.
    /// </summary>
    private async Task<string?> LoadPreferenceAsync(string key) =>
        (await store.LoadAsync<Dictionary<string, string>>("preferences"))?.GetValueOrDefault(key);

    /// <summary>
    /// Read-modify-write of the whole dictionary: other keys are kept, and this key is added or
    /// replaced.
    /// </summary>
    private async Task SavePreferenceAsync(string key, string value)
    {
        var preferences = await store.LoadAsync<Dictionary<string, string>>("preferences") ?? [];
        preferences[key] = value;
        await store.SaveAsync("preferences", preferences);
    }
}
