/*
 * Tests how a device configuration is validated and written out as wg-quick text, how the server
 * node catalog lists, selects and rejects nodes, which transport profile ids enrollment must
 * upload, and how lenient JSON converters drop malformed sections. Each test starts from
 * TestConfigurations.Device(), a configuration whose profile and catalog revisions are computed
 * from the production canonical forms. It then changes one field with a `with` expression and
 * checks whether the code accepts or refuses the result.
 */
using Ralvobex.Windows.Core;
using static Ralvobex.Tests.TestConfigurations;

namespace Ralvobex.Tests.Core;

public class TunnelAndNodeTests
{
    /// <summary>
    /// Base64 of 32 bytes, the length of a WireGuard key, so BuildWgQuick accepts it; the tests
    /// only check that it is copied into the PrivateKey line.
    /// </summary>
    private static readonly string PrivateKey = Convert.ToBase64String(new byte[32]);

    [Fact]
    public void WireGuardConfigurationBuildsWgQuickText()
    {
        // Uses the device's top-level interface and peer, so the output is plain WireGuard text
        // with no Jc line, unlike the node profile built in AmneziaComesFromTheSelectedNode.
        var text = TunnelConfiguration.Validate(Device()).BuildWgQuick(PrivateKey);

        Assert.Contains("PrivateKey = " + PrivateKey, text);
        Assert.Contains("Endpoint = api.tunnel-gateway.example:443", text);
        Assert.Contains("AllowedIPs = 0.0.0.0/0, ::/0", text);
        Assert.DoesNotContain("Jc =", text);
    }

    [Fact]
    public void WireGuardRefusesForeignEndpointExpiryAndBadKeys()
    {
        var device = Device();
        // Only the peer endpoint's domain is changed, away from the gateway domain every fixture
        // uses, and Validate must refuse it.
        Assert.Throws<InvalidOperationException>(() => TunnelConfiguration.Validate(device with { Peer = device.Peer with { Endpoint = "api.vpn-gateway.example:443" } }));
        // An expiry one minute in the past is refused at validation time.
        Assert.Throws<InvalidOperationException>(() => TunnelConfiguration.Validate(device with { ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-1) }));
        // A gateway status of "pending" instead of the fixture's "ready" is refused as well.
        Assert.Throws<InvalidOperationException>(() => TunnelConfiguration.Validate(device with { GatewayStatus = "pending" }));
        // Validation passes with an hour left, so the failure below comes from BuildWgQuick
        // itself.
        var expiring = TunnelConfiguration.Validate(device with { ExpiresAt = DateTimeOffset.UtcNow.AddHours(1) });
        // Building at a time two hours ahead falls after the one-hour expiry, so expiry is checked
        // again when the text is built.
        Assert.Throws<InvalidOperationException>(() => expiring.BuildWgQuick(PrivateKey, DateTimeOffset.UtcNow.AddHours(2)));
        // A key string that is not valid base64 is only caught at build time, because Validate
        // never sees the private key.
        Assert.Throws<InvalidOperationException>(() => expiring.BuildWgQuick("not-a-key"));
    }

    [Fact]
    public void AmneziaComesFromTheSelectedNode()
    {
        // ValidateAmneziaIfAvailable can return null, as
        // NodeWithTamperedProfileMakesTheCatalogInvalid shows. Passing "osaka" picks that node's
        // profile even though tokyo is the catalog default.
        var amnezia = TunnelConfiguration.ValidateAmneziaIfAvailable(Device(), "osaka")!;

        Assert.Equal(TunnelTransport.AmneziaWg, amnezia.Transport);
        // Amnezia("osaka") builds the id awg-osaka-1. The display name is the node's name "大阪",
        // not the "东京" label that the profile's peer carries.
        Assert.Equal("awg-osaka-1", amnezia.ProfileId);
        Assert.Equal("大阪", amnezia.DisplayName);
        var text = amnezia.BuildWgQuick(PrivateKey);
        // Jc = 4 is the first AmneziaWG2Parameters value in TestConfigurations.Amnezia.
        Assert.Contains("Jc = 4", text);
        Assert.Contains("HeaderProtectionKey = ", text);
    }

    [Fact]
    public void NodeWithTamperedProfileMakesTheCatalogInvalid()
    {
        var tampered = Node("tokyo", "东京");
        // Raising Priority after Amnezia() hashed the profile leaves its ProfileRevision stale.
        // Clearing Mieru and Reality leaves that profile as the node's only protocol.
        tampered = tampered with { Protocols = tampered.Protocols with { Amneziawg31 = Amnezia() with { Priority = 2 }, Mieru = null, Reality = null } };
        // Nodes recomputes the catalog revision over the tampered node, so the catalog hash
        // matches and only the profile hash is wrong.
        var device = Device(nodes: Nodes("tokyo", tampered));

        // The stale profile hash makes the whole catalog unusable: no nodes are listed and no
        // Amnezia profile is offered for tokyo.
        Assert.Empty(ServerNodeCatalog.AvailableNodes(device));
        Assert.Null(TunnelConfiguration.ValidateAmneziaIfAvailable(device, "tokyo"));
    }

    [Fact]
    public void CatalogListsAndSelectsNodes()
    {
        // Osaka is the default but tokyo comes first, so list order and the default can be told
        // apart.
        var device = Device(nodes: Nodes("osaka", Node("tokyo", "东京"), Node("osaka", "大阪")));

        var nodes = ServerNodeCatalog.AvailableNodes(device);
        // Nodes keep catalog order, and only the default osaka entry at index 1 is flagged
        // IsDefault.
        Assert.Equal(["tokyo", "osaka"], nodes.Select(node => node.Id));
        Assert.True(nodes[1].IsDefault);
        // " TOKYO " resolves to tokyo after trimming and ignoring case. An unknown id such as
        // paris, or null, falls back to the catalog default osaka.
        Assert.Equal("tokyo", ServerNodeCatalog.SelectedNodeId(" TOKYO ", device));
        Assert.Equal("osaka", ServerNodeCatalog.SelectedNodeId("paris", device));
        Assert.Equal("osaka", ServerNodeCatalog.SelectedNodeId(null, device));
        Assert.Equal("大阪", ServerNodeCatalog.DisplayName(null, device));
        // The host matches the node's profile hosts, but port 29876 appears in no fixture, so
        // ServerNodeCatalog supplies it.
        Assert.Equal("tokyo.tunnel-gateway.example:29876", ServerNodeCatalog.LatencyProbeEndpoint(device, "tokyo"));
    }

    [Fact]
    public void CatalogWithWrongRevisionOrNoNodesFallsBack()
    {
        var device = Device();
        // Swaps in a sha256-shaped revision that was not computed from the catalog.
        var wrong = device with { ServerNodes = device.ServerNodes! with { Revision = "sha256:" + new string('0', 64) } };

        Assert.Empty(ServerNodeCatalog.AvailableNodes(wrong));
        // Once the catalog is rejected, even a listed id like osaka falls back to
        // LegacyDefaultNodeId, and node-specific lookups return null, including the Mieru profile.
        Assert.Equal(ServerNodeCatalog.LegacyDefaultNodeId, ServerNodeCatalog.SelectedNodeId("osaka", wrong));
        Assert.Null(ServerNodeCatalog.LatencyProbeEndpoint(wrong, "osaka"));
        Assert.Null(MieruConfiguration.ValidateIfAvailable(wrong, "osaka"));
    }

    [Fact]
    public void EnrollmentAsksForEveryNodeProfileUntilUploaded()
    {
        var device = Device();

        // Expected order is awg-fallback-1 followed by one id per node in catalog order. No
        // fixture builds awg-fallback-1, so AmneziaRegistrationProfileIds adds it itself.
        var ids = TransportEnrollmentPolicy.AmneziaRegistrationProfileIds(device);
        Assert.Equal(["awg-fallback-1", "awg-tokyo-1", "awg-osaka-1"], ids);
        // RequiresRetry is false once all three ids are in the uploaded set. A partial set still
        // needs a retry, and so does the full set when the device has no catalog.
        Assert.False(TransportEnrollmentPolicy.RequiresRetry(device, ids.ToHashSet()));
        Assert.True(TransportEnrollmentPolicy.RequiresRetry(device, new HashSet<string> { "awg-fallback-1" }));
        Assert.True(TransportEnrollmentPolicy.RequiresRetry(device with { ServerNodes = null }, ids.ToHashSet()));
        // The bare prefix with nothing after it is not a valid profile id.
        Assert.False(TransportEnrollmentPolicy.IsValidAmneziaProfileId("awg-"));
    }

    [Fact]
    public void LenientConvertersDropAMalformedSection()
    {
        // Serializes a valid device with web defaults (camelCase names), then overwrites three
        // sections with the wrong shape: a number for the node list, a string schemaVersion and an
        // array of numbers.
        var web = new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web);
        var json = System.Text.Json.Nodes.JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(Device(), web))!;
        json["serverNodes"] = System.Text.Json.Nodes.JsonNode.Parse("{\"nodes\":7}");
        json["mieruProfile"] = System.Text.Json.Nodes.JsonNode.Parse("{\"schemaVersion\":\"x\"}");
        json["transportProfiles"] = System.Text.Json.Nodes.JsonNode.Parse("[1,2]");

        // Each malformed section comes back as null instead of failing the whole deserialization,
        // so unrelated fields such as ConfigurationRevision survive.
        var parsed = System.Text.Json.JsonSerializer.Deserialize<DeviceConfiguration>(json, web)!;

        Assert.Null(parsed.ServerNodes);
        Assert.Null(parsed.MieruProfile);
        Assert.Null(parsed.TransportProfiles);
        Assert.Equal("config-7", parsed.ConfigurationRevision);
    }
}
