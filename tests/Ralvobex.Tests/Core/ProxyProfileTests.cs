/*
 * Checks how Mieru and Reality profiles are picked from device configurations built by
 * TestConfigurations, how their fields are validated, and two Windows helpers: the system proxy
 * string and SID validation. Each profile is bound by a ProfileRevision computed as a hash of its
 * canonical form. Editing a field without recomputing it fails, and recomputing it does not rescue
 * a field that breaks its own rule.
 */
using Ralvobex.Windows.Core;
using static Ralvobex.Tests.TestConfigurations;

namespace Ralvobex.Tests.Core;

public class ProxyProfileTests
{
    [Fact]
    public void MieruAndRealityComeFromTheSelectedNode()
    {
        var mieru = MieruConfiguration.ValidateIfAvailable(Device(), "osaka")!;
        var reality = RealityConfiguration.ValidateIfAvailable(Device(), "osaka")!;

        // The osaka node serves Mieru on port 8443 and Reality on port 443 of the same host.
        Assert.Equal("osaka.tunnel-gateway.example:8443", mieru.Endpoint);
        Assert.Equal("大阪", mieru.DisplayName);
        Assert.Equal(("config-7", "routes-1"), (mieru.ConfigurationRevision, mieru.RoutingRevision));
        Assert.Equal("osaka.tunnel-gateway.example:443", reality.Endpoint);
        Assert.True(MieruConfiguration.ValidateProfile(mieru.Profile, "routes-1"));
        Assert.True(RealityConfiguration.ValidateProfile(reality.Profile));
    }

    [Fact]
    public void TopLevelProfilesServeWithoutNodes()
    {
        // Without server nodes, the top-level Mieru and Reality profiles are used instead.
        var device = Device() with { ServerNodes = null, MieruProfile = Mieru(), RealityProfile = Reality() };

        Assert.Equal("东京 Mieru", MieruConfiguration.ValidateIfAvailable(device)!.DisplayName);
        Assert.Equal("东京节点", RealityConfiguration.ValidateIfAvailable(device)!.DisplayName);
        // The Mieru profile is tied to routing revision routes-1, so a configuration whose routing
        // rules moved to routes-2 gets no Mieru profile.
        Assert.Null(MieruConfiguration.ValidateIfAvailable(device with { RoutingRules = device.RoutingRules with { Revision = "routes-2" } }));
    }

    [Fact]
    public void MieruRefusesTamperedProfiles()
    {
        var profile = Mieru();

        Assert.False(MieruConfiguration.ValidateProfile(profile, "routes-2"));
        // The password is changed but the revision is not recomputed, so the hash no longer
        // matches.
        Assert.False(MieruConfiguration.ValidateProfile(profile with { Auth = profile.Auth with { Password = "changed" } }, "routes-1"));
        Assert.False(MieruConfiguration.ValidateProfile(profile with { Protocol = "mieru-2" }, "routes-1"));
        Assert.False(MieruConfiguration.ValidateProfile(profile with { Endpoint = null! }, "routes-1"));
        var foreign = profile with { Endpoint = profile.Endpoint with { Host = "evil.example" } };
        // The host is changed to a foreign one and the revision is recomputed, yet the profile is
        // still refused. The host check stands apart from the hash.
        Assert.False(MieruConfiguration.ValidateProfile(foreign with { ProfileRevision = Hash(MieruConfiguration.CanonicalProfile(foreign)) }, "routes-1"));
    }

    [Fact]
    public void RealityRefusesBadKeysAndIdentities()
    {
        // Recomputes the revision after the edit, so only the field rules decide the outcome.
        Reality Resigned(DeviceRealityProfile value) => new(value with { ProfileRevision = Hash(RealityConfiguration.CanonicalProfile(value)) });
        var profile = Reality();

        Assert.False(Resigned(profile with { Tls = profile.Tls with { PublicKey = "short" } }).Valid);
        Assert.False(Resigned(profile with { Tls = profile.Tls with { ShortId = "xyz" } }).Valid);
        Assert.False(Resigned(profile with { Auth = profile.Auth with { Uuid = "not-a-uuid" } }).Valid);
        Assert.False(Resigned(profile with { Endpoint = profile.Endpoint with { Transport = "UDP" } }).Valid);
        // A disabled profile is refused without any change to its hash.
        Assert.False(RealityConfiguration.ValidateProfile(profile with { Enabled = false }));
        // An unchanged profile passes after re-hashing, which shows Hash computes the same value
        // the validator expects.
        Assert.True(Resigned(profile).Valid);
    }

    private sealed record Reality(DeviceRealityProfile Profile)
    {
        public bool Valid => RealityConfiguration.ValidateProfile(Profile);
    }

    [Fact]
    public void WindowsProxyPolicies()
    {
        Assert.Equal("127.0.0.1:10808", MieruProxyPolicy.SystemProxyServer(10808));
        Assert.Throws<InvalidOperationException>(() => MieruProxyPolicy.SystemProxyServer(0));
        Assert.True(WindowsSidValidator.IsValid("S-1-5-21-1004336348-1177238915-682003330-1001"));
        // "S-1-5" has too few parts, and "S-1-5-21;rm" contains a character other than digits and
        // dashes.
        Assert.False(WindowsSidValidator.IsValid("S-1-5"));
        Assert.False(WindowsSidValidator.IsValid("S-1-5-21;rm"));
    }
}
