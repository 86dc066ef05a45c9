/*
 * Validates the server-node list inside a device configuration and works out which node the device
 * uses. ValidatedServerNodes is the gate the other public methods pass through. It rejects the
 * whole list unless gateway and peer are ready, the schema versions match, the stated revision
 * equals a SHA-256 over a sorted-key JSON form of the nodes, and every node is well formed with at
 * least one protocol profile that validates. Selection falls back from the stored id to the
 * advertised default, then the first node, then LegacyDefaultNodeId. The latency probe endpoint
 * comes from the resolved node's preferred valid profile host.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Ralvobex.Windows.Core;

/// <summary>Validated immutable server-node configuration and local selection resolution.</summary>
public static class ServerNodeCatalog
{
    public const string PreferenceKey = "production-device.server-node.v1";
    public const string LegacyDefaultNodeId = "tokyo";
    /// <summary>
    /// Must be "sha256:" followed by 64 lowercase hex digits, which is the form HashCanonical
    /// produces.
    /// </summary>
    private static readonly Regex RevisionPattern = new("^sha256:[0-9a-f]{64}$", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// Ids start with a lowercase letter and have 1 to 63 characters drawn from lowercase letters,
    /// digits and hyphens.
    /// </summary>
    private static readonly Regex NodeIdPattern = new("^[a-z][a-z0-9-]{0,62}$", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    /// <summary>
    /// Returns an empty list when validation fails; display name and city are trimmed, and only the
    /// node whose id equals the default id gets IsDefault set.
    /// </summary>
    public static IReadOnlyList<VpnServerNode> AvailableNodes(DeviceConfiguration? configuration)
    {
        var nodes = ValidatedServerNodes(configuration);
        if (nodes is null)
        {
            return Array.Empty<VpnServerNode>();
        }

        return nodes.Nodes.Select(node => new VpnServerNode(
            Id: node.Id,
            DisplayName: node.DisplayName.Trim(),
            City: node.City.Trim(),
            CountryCode: node.CountryCode,
            IsDefault: node.Id == nodes.DefaultNodeId)).ToArray();
    }

    /// <summary>
    /// The stored value is normalized first, so " Tokyo " becomes "tokyo", and it is used only if
    /// that id is available. The result is never null: if no list validates, it ends at
    /// LegacyDefaultNodeId.
    /// </summary>
    public static string SelectedNodeId(string? storedValue, DeviceConfiguration? configuration)
    {
        var available = AvailableNodes(configuration);
        var normalized = NormalizeId(storedValue);
        if (normalized is not null && available.Any(node => node.Id == normalized))
        {
            return normalized;
        }

        var advertised = ValidatedServerNodes(configuration)?.DefaultNodeId;
        if (advertised is not null && available.Any(node => node.Id == advertised))
        {
            return advertised;
        }

        return available.FirstOrDefault()?.Id ?? LegacyDefaultNodeId;
    }

    /// <summary>
    /// Returns the name of the resolved node, which may not be nodeId itself. It is null when no
    /// list validates, because the legacy fallback id then matches no available node.
    /// </summary>
    public static string? DisplayName(string? nodeId, DeviceConfiguration? configuration)
    {
        var selected = SelectedNodeId(nodeId, configuration);
        return AvailableNodes(configuration).FirstOrDefault(node => node.Id == selected)?.DisplayName;
    }

    /// <summary>
    /// Returns the untrimmed node record for the resolved selection, not the trimmed VpnServerNode
    /// view.
    /// </summary>
    public static DeviceServerNode? ValidatedNode(DeviceConfiguration? configuration, string? nodeId)
    {
        var nodes = ValidatedServerNodes(configuration);
        if (nodes is null)
        {
            return null;
        }

        var selected = SelectedNodeId(nodeId, configuration);
        return nodes.Nodes.FirstOrDefault(node => node.Id == selected);
    }

    public static string? LatencyProbeEndpoint(DeviceConfiguration? configuration, string? nodeId)
    {
        if (configuration is null)
        {
            return null;
        }

        if (ValidatedNode(configuration, nodeId) is not { } node)
        {
            return null;
        }

        var hostText = LatencyProbeHost(configuration, node);
        // A host that contains a colon is treated as IPv6 and bracketed, so "2001:db8::1" gives
        // "[2001:db8::1]:29876". The port is the same whichever protocol supplied the host.
        return hostText is null ? null : $"{EndpointHost(hostText)}:29876";
    }

    public static DeviceServerNodes? ValidatedServerNodes(DeviceConfiguration? configuration)
    {
        // Only a schema-2 configuration whose gateway and peer are both ready can yield nodes.
        if (configuration is null || configuration.SchemaVersion != 2 ||
            configuration.GatewayStatus != "ready" || configuration.PeerStatus != "ready")
        {
            return null;
        }

        // Lists with zero or more than eight nodes are rejected, and the default id must already
        // be in normalized form.
        if (configuration.ServerNodes is not
            { SchemaVersion: 1, Nodes.Length: >= 1 and <= 8 } nodes ||
            nodes.DefaultNodeId != NormalizeId(nodes.DefaultNodeId) ||
            !RevisionPattern.IsMatch(nodes.Revision))
        {
            return null;
        }

        // A null nested field reached while building the canonical form makes the list invalid
        // instead of throwing to the caller.
        try
        {
            if (nodes.Revision != Revision(nodes))
            {
                return null;
            }
        }
        catch (Exception exception) when (exception is ArgumentNullException or NullReferenceException)
        {
            return null;
        }

        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in nodes.Nodes)
        {
            // Any duplicate id, non-normalized id such as "Tokyo", bad label, country code that is
            // not two uppercase letters, or node without a profile that validates rejects the
            // entire list, not just that node.
            if (!ids.Add(node.Id) || node.Id != NormalizeId(node.Id) ||
                !ValidDisplayName(node.DisplayName) ||
                !ValidDisplayName(node.City) ||
                !ValidCountryCode(node.CountryCode) ||
                node.Protocols is null ||
                !NodeHasAnySupportedProtocol(node, configuration))
            {
                return null;
            }
        }

        // The default id must name one of the listed nodes.
        return ids.Contains(nodes.DefaultNodeId) ? nodes : null;
    }

    /// <summary>
    /// Checks Amnezia, then Mieru, then Reality, and stops at the first profile that validates.
    /// </summary>
    private static bool NodeHasAnySupportedProtocol(
        DeviceServerNode node,
        DeviceConfiguration configuration) =>
        TunnelConfiguration.ValidateAmneziaProfile(
            configuration, node.Protocols.Amneziawg31, node.DisplayName) is not null ||
        MieruConfiguration.ValidateProfileIfAvailable(
            configuration, node.Protocols.Mieru, node.DisplayName) is not null ||
        RealityConfiguration.ValidateProfileIfAvailable(
            configuration, node.Protocols.Reality, node.DisplayName) is not null;

    /// <summary>
    /// Prefers the Mieru host, then Reality, then the host parsed from the Amnezia peer endpoint.
    /// Returns null if none validates or the endpoint does not parse.
    /// </summary>
    private static string? LatencyProbeHost(DeviceConfiguration configuration, DeviceServerNode node)
    {
        if (MieruConfiguration.ValidateProfileIfAvailable(
            configuration, node.Protocols.Mieru, node.DisplayName) is { } mieru)
        {
            return mieru.Profile.Endpoint.Host;
        }

        if (RealityConfiguration.ValidateProfileIfAvailable(
            configuration, node.Protocols.Reality, node.DisplayName) is { } reality)
        {
            return reality.Profile.Endpoint.Host;
        }

        return TunnelConfiguration.ValidateAmneziaProfile(
                configuration, node.Protocols.Amneziawg31, node.DisplayName) is { } amnezia &&
            TunnelConfiguration.TryParseEndpoint(amnezia.Peer.Endpoint, out var host, out _)
                ? host
                : null;
    }

    private static string EndpointHost(string host) =>
        host.Contains(':', StringComparison.Ordinal) ? $"[{host}]" : host;

    public static string? NormalizeId(string? value)
    {
        var normalized = value?.Trim().ToLowerInvariant();
        return normalized is not null && NodeIdPattern.IsMatch(normalized) ? normalized : null;
    }

    /// <summary>
    /// Length is checked after trimming and must be 1 to 80 characters, none of them control
    /// characters.
    /// </summary>
    private static bool ValidDisplayName(string? value)
    {
        var trimmed = value?.Trim();
        return trimmed is not null && trimmed.Length is > 0 and <= 80 &&
            trimmed.All(character => !char.IsControl(character));
    }

    private static bool ValidCountryCode(string? value) =>
        value?.Length == 2 && value.All(character => character is >= 'A' and <= 'Z');

    /// <summary>
    /// Keys are sorted ordinally, so the JSON and therefore the hash do not depend on property
    /// order. Node order within the array is kept and does affect the hash.
    /// </summary>
    public static string Revision(DeviceServerNodes configuration) => HashCanonical(new SortedDictionary<string, object?>(StringComparer.Ordinal)
    {
        ["defaultNodeId"] = configuration.DefaultNodeId,
        ["nodes"] = configuration.Nodes.Select(Canonical).ToArray(),
        ["schemaVersion"] = configuration.SchemaVersion
    });

    private static object Canonical(DeviceServerNode node) => new SortedDictionary<string, object?>(StringComparer.Ordinal)
    {
        ["city"] = node.City,
        ["countryCode"] = node.CountryCode,
        ["displayName"] = node.DisplayName,
        ["id"] = node.Id,
        ["protocols"] = Canonical(node.Protocols)
    };

    /// <summary>
    /// Null protocols add no key at all rather than a null value.
    /// </summary>
    private static object Canonical(DeviceServerNodeProtocols protocols)
    {
        var result = new SortedDictionary<string, object?>(StringComparer.Ordinal);
        if (protocols.Amneziawg31 is { } amnezia31)
        {
            result["amneziawg31"] = TunnelConfiguration.CanonicalProfile(amnezia31);
        }

        if (protocols.Amneziawg2 is { } amnezia2)
        {
            result["amneziawg2"] = TunnelConfiguration.CanonicalProfile(amnezia2);
        }

        if (protocols.Mieru is { } mieru)
        {
            result["mieru"] = MieruConfiguration.CanonicalProfile(mieru);
        }

        if (protocols.Reality is { } reality)
        {
            result["reality"] = RealityConfiguration.CanonicalProfile(reality);
        }

        return result;
    }

    private static string HashCanonical(object value)
    {
        // Output is compact, and relaxed escaping writes non-ASCII text unescaped as UTF-8.
        // Changing either option changes every computed revision, and existing revisions would
        // stop matching.
        var json = JsonSerializer.Serialize(value, new JsonSerializerOptions
        {
            WriteIndented = false,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        });
        // The hex is lowercased so the result fits RevisionPattern.
        return "sha256:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant();
    }
}
