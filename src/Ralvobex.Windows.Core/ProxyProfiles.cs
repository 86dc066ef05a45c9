/*
 * Validates the proxy profiles that a device configuration carries for two TCP protocols, Mieru
 * and VLESS REALITY, and wraps each accepted profile in a configuration object that exposes its
 * display name, endpoint and revisions. Each ValidateIfAvailable takes the profile either from the
 * top level of the configuration or from a server node chosen through ServerNodeCatalog. It then
 * passes the profile to ValidateProfileIfAvailable, which checks both that the configuration is
 * ready and that the profile's fields are valid. The field checks share the ProfileCanonical
 * helpers. A profile's revision must equal the hash of its own canonical JSON form with the
 * revision key removed, so any edited field makes the profile invalid.
 */
using System.Text.Json;

namespace Ralvobex.Windows.Core;

public sealed record DeviceRealityProfile(
    int SchemaVersion,
    string Protocol,
    bool Enabled,
    string ProfileRevision,
    DeviceRealityEndpoint Endpoint,
    DeviceRealityTls Tls,
    DeviceRealityAuth Auth,
    DeviceRealityClient Client);

public sealed record DeviceMieruProfile(
    int SchemaVersion,
    string Protocol,
    bool Enabled,
    string ProfileRevision,
    string DisplayName,
    DeviceMieruEndpoint Endpoint,
    DeviceMieruAuth Auth,
    DeviceMieruClient Client,
    DeviceMieruRoutingRules RoutingRules);

public sealed record DeviceMieruEndpoint(
    string Host,
    int Port,
    string Transport);

public sealed record DeviceMieruAuth(
    string Type,
    string Username,
    string Password);

public sealed record DeviceMieruClient(
    string Implementation,
    string MinimumVersion);

/// <summary>
/// SupportedModes and IncludedCIDRs are compared by MieruConfiguration with the device
/// configuration's own routing rules, so the two must agree.
/// </summary>
public sealed record DeviceMieruRoutingRules(
    string Revision,
    string[] SupportedModes,
    string[] IncludedCIDRs);

/// <summary>A validated Mieru TCP profile: what the client shows and hands to the broker.</summary>
public sealed class MieruConfiguration
{
    /// <summary>
    /// Revisions are copied from the source configuration at construction, so they describe the
    /// configuration this profile was validated against.
    /// </summary>
    private MieruConfiguration(DeviceConfiguration source, DeviceMieruProfile profile, string displayName)
    {
        Profile = profile;
        DisplayName = displayName;
        ConfigurationRevision = source.ConfigurationRevision;
        RoutingRevision = source.RoutingRules.Revision;
    }

    public DeviceMieruProfile Profile { get; }
    public string DisplayName { get; }
    public string Endpoint => $"{Profile.Endpoint.Host}:{Profile.Endpoint.Port}";
    public string ConfigurationRevision { get; }
    public string RoutingRevision { get; }

    public static MieruConfiguration? ValidateIfAvailable(DeviceConfiguration configuration, string? nodeId = null)
    {
        // With no server node list, the single top-level profile is used and the profile's own
        // display name applies.
        if (configuration.ServerNodes is null)
        {
            return ValidateProfileIfAvailable(configuration, configuration.MieruProfile, null);
        }
        // A null node, for an unknown id or one that fails the catalog's checks, ends validation
        // with null.
        var node = ServerNodeCatalog.ValidatedNode(configuration, nodeId);
        return node is null ? null : ValidateProfileIfAvailable(configuration, node.Protocols.Mieru, node.DisplayName);
    }

    public static MieruConfiguration? ValidateProfileIfAvailable(DeviceConfiguration configuration, DeviceMieruProfile? profile, string? displayName)
    {
        // The profile's CIDR list must match the configuration's list item by item, in the same
        // order and with ordinal comparison, so a reordered list is rejected.
        if (profile is null || !ProfileCanonical.IsReady(configuration) || !ValidateProfile(profile, configuration.RoutingRules.Revision) ||
            !profile.RoutingRules.IncludedCIDRs.SequenceEqual(configuration.RoutingRules.IncludedCIDRs, StringComparer.Ordinal))
        {
            return null;
        }
        // A non-blank node name wins over the profile's name; the length check is needed because
        // only the profile's own name is limited to 80 by ValidateProfile.
        var name = string.IsNullOrWhiteSpace(displayName) ? profile.DisplayName.Trim() : displayName.Trim();
        return name.Length <= 80 ? new MieruConfiguration(configuration, profile, name) : null;
    }

    public static bool ValidateProfile(DeviceMieruProfile profile, string routingRevision)
    {
        try
        {
            // The pattern requires the exact schema, protocol tag and password auth; the later
            // checks apply the shared length, endpoint and revision rules, and every supported
            // mode must be "global" or "lightweight".
            return profile is { SchemaVersion: 1, Protocol: "mieru-3", Enabled: true, Auth.Type: "password" } &&
                ProfileCanonical.ValidRevision(profile.ProfileRevision, profile) &&
                ProfileCanonical.ValidEndpoint(profile.Endpoint.Host, profile.Endpoint.Port, profile.Endpoint.Transport) &&
                ProfileCanonical.ValidText(profile.Auth.Username, 64) && ProfileCanonical.ValidText(profile.Auth.Password, 128) &&
                ProfileCanonical.ValidText(profile.Client.Implementation, 64) && ProfileCanonical.ValidText(profile.Client.MinimumVersion, 32) &&
                ProfileCanonical.ValidText(profile.DisplayName.Trim(), 80) &&
                profile.RoutingRules.Revision == routingRevision && profile.RoutingRules.IncludedCIDRs.Length > 0 &&
                profile.RoutingRules.SupportedModes is { Length: > 0 } modes && modes.All(mode => mode is "global" or "lightweight");
        }
        catch (Exception exception) when (exception is ArgumentNullException or NullReferenceException)
        {
            return false;
        }
    }

    /// <summary>
    /// Exposes the same canonical form that the revision check hashes.
    /// </summary>
    public static object CanonicalProfile(DeviceMieruProfile profile) => ProfileCanonical.Canonical(profile);
}

/// <summary>A validated VLESS REALITY profile: what the client shows and hands to the broker.</summary>
public sealed class RealityConfiguration
{
    private RealityConfiguration(DeviceConfiguration source, DeviceRealityProfile profile, string displayName)
    {
        Profile = profile;
        DisplayName = displayName;
        ConfigurationRevision = source.ConfigurationRevision;
    }

    public DeviceRealityProfile Profile { get; }
    public string DisplayName { get; }
    public string Endpoint => $"{Profile.Endpoint.Host}:{Profile.Endpoint.Port}";
    public string ConfigurationRevision { get; }

    public static RealityConfiguration? ValidateIfAvailable(DeviceConfiguration configuration, string? nodeId = null)
    {
        if (configuration.ServerNodes is null)
        {
            return ValidateProfileIfAvailable(configuration, configuration.RealityProfile, null);
        }
        var node = ServerNodeCatalog.ValidatedNode(configuration, nodeId);
        return node is null ? null : ValidateProfileIfAvailable(configuration, node.Protocols.Reality, node.DisplayName);
    }

    public static RealityConfiguration? ValidateProfileIfAvailable(DeviceConfiguration configuration, DeviceRealityProfile? profile, string? displayName)
    {
        if (profile is null || !ProfileCanonical.IsReady(configuration) || !ValidateProfile(profile))
        {
            return null;
        }
        // The name falls back from the node's name, to the peer's display name, to a fixed
        // default.
        var name = string.IsNullOrWhiteSpace(displayName)
            ? string.IsNullOrWhiteSpace(configuration.Peer.DisplayName) ? "东京节点" : configuration.Peer.DisplayName.Trim()
            : displayName.Trim();
        return name.Length <= 80 ? new RealityConfiguration(configuration, profile, name) : null;
    }

    public static bool ValidateProfile(DeviceRealityProfile profile)
    {
        try
        {
            return profile is { SchemaVersion: 1, Protocol: "reality", Enabled: true } &&
                ProfileCanonical.ValidRevision(profile.ProfileRevision, profile) &&
                ProfileCanonical.ValidEndpoint(profile.Endpoint.Host, profile.Endpoint.Port, profile.Endpoint.Transport) &&
                ProfileCanonical.ValidText(profile.Tls.ServerName, 253) && !profile.Tls.ServerName.Any(char.IsWhiteSpace) &&
                IsX25519PublicKey(profile.Tls.PublicKey) &&
                profile.Tls.ShortId is { Length: <= 16 } shortId && shortId.Length % 2 == 0 && shortId.All(char.IsAsciiHexDigitLower) &&
                ProfileCanonical.ValidText(profile.Tls.Fingerprint, 32) && ProfileCanonical.ValidText(profile.Tls.Flow, 32) &&
                ProfileCanonical.ValidText(profile.Auth.Type, 32) && Guid.TryParseExact(profile.Auth.Uuid, "D", out _) &&
                ProfileCanonical.ValidText(profile.Client.Implementation, 64) && ProfileCanonical.ValidText(profile.Client.MinimumVersion, 32);
        }
        catch (Exception exception) when (exception is ArgumentNullException or NullReferenceException)
        {
            return false;
        }
    }

    public static object CanonicalProfile(DeviceRealityProfile profile) => ProfileCanonical.Canonical(profile);

    private static bool IsX25519PublicKey(string value)
    {
        try
        {
            // A 32-byte key is 44 base64 characters, ending in one "=", so the unpadded URL-safe
            // form is 43 characters; the check maps '-' and '_' back, adds the pad and requires
            // exactly 32 decoded bytes.
            return value.Length == 43 && Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + "=").Length == 32;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}

/// <summary>Canonical forms and revisions of the TCP profiles, hashed as TunnelConfiguration hashes a profile.</summary>
internal static class ProfileCanonical
{
    /// <summary>
    /// Web defaults give camelCase property names, which is why the revision key is
    /// "profileRevision".
    /// </summary>
    private static readonly JsonSerializerOptions WebOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Serializing through JSON and rebuilding objects as ordinal-sorted dictionaries gives a key
    /// order that does not depend on declaration order.
    /// </summary>
    public static SortedDictionary<string, object?> Canonical(object profile) =>
        (SortedDictionary<string, object?>)Convert(JsonSerializer.SerializeToElement(profile, profile.GetType(), WebOptions))!;

    public static bool ValidRevision(string revision, object profile)
    {
        var canonical = Canonical(profile);
        // The revision is removed before hashing because it cannot be part of the hash it has to
        // match.
        canonical.Remove("profileRevision");
        return revision == TunnelConfiguration.HashCanonical(canonical);
    }

    public static bool ValidEndpoint(string host, int port, string transport) =>
        TunnelConfiguration.IsTrustedNodeHost(host) && port is >= 1 and <= 65535 && transport == "TCP";

    /// <summary>
    /// Text must be non-empty and within the limit, have no leading or trailing whitespace, and
    /// contain no control characters.
    /// </summary>
    public static bool ValidText(string value, int maximumLength) =>
        value.Length is > 0 && value.Length <= maximumLength && value.Trim() == value && !value.Any(char.IsControl);

    /// <summary>
    /// Expiry is optional: a null ExpiresAt never expires, otherwise it must still be later than
    /// the current UTC time.
    /// </summary>
    public static bool IsReady(DeviceConfiguration configuration) =>
        configuration is { SchemaVersion: 2, GatewayStatus: "ready", PeerStatus: "ready" } &&
        (configuration.ExpiresAt is not { } expiresAt || expiresAt > DateTimeOffset.UtcNow);

    private static object? Convert(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Object => new SortedDictionary<string, object?>(
            element.EnumerateObject().ToDictionary(property => property.Name, property => Convert(property.Value)), StringComparer.Ordinal),
        JsonValueKind.Array => element.EnumerateArray().Select(Convert).ToArray(),
        JsonValueKind.String => element.GetString(),
        JsonValueKind.Number => element.GetInt64(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null,
    };
}
