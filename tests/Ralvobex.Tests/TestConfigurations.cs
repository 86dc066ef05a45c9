/*
 * Each profile builder creates its record with an empty ProfileRevision, passes it to the matching
 * production CanonicalProfile, hashes the result with Hash and stores the hash through a `with`
 * copy. Nodes does the same for the whole catalog through ServerNodeCatalog.Revision, after Node
 * has hashed each node's profiles. Device then wires a catalog, by default tokyo and osaka with
 * tokyo as default, into a configuration whose statuses are "ready". Any field a test changes
 * after these steps leaves the stored revision stale, which is how the tests provoke rejections.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Ralvobex.Windows.Core;

namespace Ralvobex.Tests;

/// <summary>Valid device configurations whose revisions come from the code's own canonical forms.</summary>
internal static class TestConfigurations
{
    /// <summary>
    /// Thirty-two bytes holding the values 1 to 32, base64 encoded, used as the key of every peer.
    /// </summary>
    public static readonly string GatewayKey = Convert.ToBase64String(new byte[32].Select((_, i) => (byte)(i + 1)).ToArray());
    /// <summary>
    /// One route set for every profile; Mieru copies its revision and CIDR list.
    /// </summary>
    public static readonly DeviceRoutingRules Routes = new("routes-1", ["0.0.0.0/0", "::/0"]);

    public static string Hash(object canonical)
    {
        // CanonicalProfile must return a SortedDictionary<string, object?>, or the cast throws
        // InvalidCastException. The copy keeps ordinal key order and leaves the caller's
        // dictionary untouched.
        var withoutRevision = new SortedDictionary<string, object?>((SortedDictionary<string, object?>)canonical, StringComparer.Ordinal);
        // The hash cannot cover the field it is stored in, so profileRevision is dropped before
        // serializing.
        withoutRevision.Remove("profileRevision");
        var json = JsonSerializer.Serialize(withoutRevision, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        return "sha256:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant();
    }

    public static DeviceTransportProfile Amnezia(string nodeId = "tokyo")
    {
        // The node id sets both the profile id and the endpoint host, giving ids like awg-osaka-1
        // with an endpoint on port 51820.
        var profile = new DeviceTransportProfile(
            $"awg-{nodeId}-1", "amneziawg-3.1", true, 1, "",
            new DeviceInterfaceConfiguration(["10.8.0.2/32"], ["10.8.0.1"], 1280),
            new DevicePeerConfiguration(GatewayKey, $"{nodeId}.tunnel-gateway.example:51820", 25, "东京"),
            Routes,
            new AmneziaWG2Parameters(4, 40, 70, 15, 20, 20, 20, "100-200", "300-400", "500-600", "700-800", "", "", "", "", "",
                Convert.ToBase64String(new byte[32])));
        // Changing any hashed field after this point, as the tampered-profile test does with
        // Priority, leaves this revision stale.
        return profile with { ProfileRevision = Hash(TunnelConfiguration.CanonicalProfile(profile)) };
    }

    public static DeviceMieruProfile Mieru(string nodeId = "tokyo")
    {
        var profile = new DeviceMieruProfile(1, "mieru-3", true, "", "东京 Mieru",
            new DeviceMieruEndpoint($"{nodeId}.tunnel-gateway.example", 8443, "TCP"),
            new DeviceMieruAuth("password", "device-user", "s3cret-pass"),
            new DeviceMieruClient("mieru", "3.35.0"),
            new DeviceMieruRoutingRules(Routes.Revision, ["global", "lightweight"], Routes.IncludedCIDRs));
        return profile with { ProfileRevision = Hash(MieruConfiguration.CanonicalProfile(profile)) };
    }

    public static DeviceRealityProfile Reality(string nodeId = "tokyo")
    {
        var profile = new DeviceRealityProfile(1, "reality", true, "",
            new DeviceRealityEndpoint($"{nodeId}.tunnel-gateway.example", 443, "TCP"),
            new DeviceRealityTls("www.example.com", Convert.ToBase64String(new byte[32]).TrimEnd('=').Replace('+', '-').Replace('/', '_'), "0123abcd", "chrome", "xtls-rprx-vision", ""),
            new DeviceRealityAuth("vless", "5f0c2a4e-8a51-4c1e-9d0b-3f1e2d4c5b6a"),
            new DeviceRealityClient("xray", "25.1.1"));
        return profile with { ProfileRevision = Hash(RealityConfiguration.CanonicalProfile(profile)) };
    }

    public static DeviceServerNodes Nodes(string defaultNodeId, params DeviceServerNode[] nodes)
    {
        // The catalog starts with an empty revision, which is filled in below. By the time it is
        // computed, the nodes from Node already carry their own profile revisions.
        var catalog = new DeviceServerNodes(1, "", defaultNodeId, nodes);
        return catalog with { Revision = ServerNodeCatalog.Revision(catalog) };
    }

    /// <summary>
    /// The name fills both name fields, and the protocol slot after the Amnezia profile is left
    /// null.
    /// </summary>
    public static DeviceServerNode Node(string id, string name) =>
        new(id, name, name, "JP", new DeviceServerNodeProtocols(Amnezia(id), null, Mieru(id), Reality(id)));

    /// <summary>
    /// A null expiresAt is passed through unchanged. config-7 is the ConfigurationRevision the
    /// converter test reads back, and the installation id defaults to a fixed GUID in "D" format.
    /// </summary>
    public static DeviceConfiguration Device(Guid? installationId = null, DeviceServerNodes? nodes = null, DateTimeOffset? expiresAt = null) => new(
        2, "config-7", (installationId ?? Guid.Parse("11111111-2222-3333-4444-555555555555")).ToString("D"),
        DateTimeOffset.UtcNow, expiresAt, "ready", "ready",
        new DeviceInterfaceConfiguration(["10.8.0.2/32"], ["10.8.0.1"], 1420),
        new DevicePeerConfiguration(GatewayKey, "api.tunnel-gateway.example:443", 25, "东京节点"),
        Routes,
        ServerNodes: nodes ?? Nodes("tokyo", Node("tokyo", "东京"), Node("osaka", "大阪")));
}
