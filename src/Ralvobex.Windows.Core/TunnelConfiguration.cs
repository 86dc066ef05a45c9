using System.Buffers.Binary;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text;
using System.Text.RegularExpressions;

namespace Ralvobex.Windows.Core;

public sealed class TunnelConfiguration
{
    /// <summary>
    /// Revisions are "sha256:" followed by exactly 64 lowercase hex digits, the same form
    /// HashCanonical produces, so uppercase hex never matches.
    /// </summary>
    private static readonly Regex RevisionPattern = new("^sha256:[0-9a-f]{64}$", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// Accepts a single number or "min-max" with no leading zeros and up to ten digits. The regex
    /// does not enforce the uint range, so ParseHeader does that.
    /// </summary>
    private static readonly Regex HeaderPattern = new("^(0|[1-9][0-9]{0,9})(?:-(0|[1-9][0-9]{0,9}))?$", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// A run of zero or more angle-bracket tags: "b 0x" with a whole number of hex byte pairs, "r",
    /// "rd" or "rc" with a count from 1 to 9999, or a bare "t". Because of the outer star, an empty
    /// string matches.
    /// </summary>
    private static readonly Regex ObfuscationTagPattern = new("^(?:<(?:b 0x(?:[0-9a-fA-F]{2})+|r [1-9][0-9]{0,3}|rd [1-9][0-9]{0,3}|rc [1-9][0-9]{0,3}|t)>)*$", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    /// <summary>
    /// Private so that instances come only from the validating factories. Lists pass through
    /// Unique, so duplicates are dropped and the first occurrence keeps its position. DisplayName
    /// prefers the explicit argument, then the peer's name, then a fixed default, and is trimmed in
    /// the first two cases.
    /// </summary>
    private TunnelConfiguration(DeviceConfiguration source, DeviceInterfaceConfiguration interfaceConfiguration, DevicePeerConfiguration peer, DeviceRoutingRules routingRules, TunnelTransport transport, string? profileId, string? profileRevision, AmneziaWG2Parameters? amneziaParameters, string? displayName = null)
    {
        Source = source;
        InterfaceAddresses = Unique(interfaceConfiguration.Addresses);
        DnsServers = Unique(interfaceConfiguration.DnsServers);
        GlobalCidrs = Unique(routingRules.IncludedCIDRs);
        Mtu = interfaceConfiguration.Mtu;
        PeerPublicKey = peer.PublicKey;
        Endpoint = peer.Endpoint;
        PersistentKeepalive = peer.PersistentKeepalive;
        Transport = transport;
        ProfileId = profileId;
        ProfileRevision = profileRevision;
        AmneziaParameters = amneziaParameters;
        DisplayName = string.IsNullOrWhiteSpace(displayName) ? string.IsNullOrWhiteSpace(peer.DisplayName) ? "东京节点" : peer.DisplayName.Trim() : displayName.Trim();
    }

    public DeviceConfiguration Source { get; }
    public IReadOnlyList<string> InterfaceAddresses { get; }
    public IReadOnlyList<string> DnsServers { get; }
    public IReadOnlyList<string> GlobalCidrs { get; }
    public int Mtu { get; }
    public string PeerPublicKey { get; }
    public string Endpoint { get; }
    public int PersistentKeepalive { get; }
    public TunnelTransport Transport { get; }
    public string? ProfileId { get; }
    public string? ProfileRevision { get; }
    public AmneziaWG2Parameters? AmneziaParameters { get; }
    /// <summary>
    /// AmneziaWG tunnels get 150 seconds to complete a handshake; plain WireGuard gets 10.
    /// </summary>
    public TimeSpan HandshakeTimeout => Transport == TunnelTransport.AmneziaWG2 ? TimeSpan.FromSeconds(150) : TimeSpan.FromSeconds(10);
    public string DisplayName { get; }

    /// <summary>
    /// Entry point for the plain WireGuard tunnel. It throws InvalidOperationException on any
    /// failure. The peer endpoint must equal one fixed host on port 443 exactly, with an ordinal
    /// compare and no normalisation. MTU may be anywhere from 576 to 9000 here, because the
    /// AmneziaWG-only 1280 rule is off.
    /// </summary>
    public static TunnelConfiguration Validate(DeviceConfiguration source, DateTimeOffset? now = null)
    {
        ValidateBase(source, now);
        if (!source.Peer.Endpoint.Equals("api.tunnel-gateway.example:443", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("标准安全连接必须使用 WireGuard 443 端点，请重新同步。");
        }
        ValidateNetwork(source.Interface, source.Peer, source.RoutingRules, false);
        return new TunnelConfiguration(source, source.Interface, source.Peer, source.RoutingRules, TunnelTransport.WireGuard, null, null, null);
    }

    /// <summary>
    /// Returns null when no usable AmneziaWG profile exists, but still throws if the base checks
    /// fail. When ServerNodes is present, only the node catalog path is used and the
    /// transport-profile list is ignored. The catalog path does not call ValidateNetwork directly,
    /// because ValidateAmneziaProfile already runs it and turns its failure into null.
    /// </summary>
    public static TunnelConfiguration? ValidateAmneziaIfAvailable(DeviceConfiguration source, string? nodeId = null, DateTimeOffset? now = null)
    {
        ValidateBase(source, now);
        if (source.ServerNodes is not null)
        {
            var node = ServerNodeCatalog.ValidatedNode(source, nodeId);
            if (node is null) return null;
            var nodeProfile = ValidateAmneziaProfile(source, node.Protocols.Amneziawg31, node.DisplayName);
            if (nodeProfile?.Parameters is null) return null;
            return new TunnelConfiguration(source, nodeProfile.Interface, nodeProfile.Peer, nodeProfile.RoutingRules, TunnelTransport.AmneziaWG2, nodeProfile.Id, nodeProfile.ProfileRevision, nodeProfile.Parameters, node.DisplayName);
        }
        var profile = ValidatedAmneziaProfile(source);
        if (profile?.Parameters is null) return null;
        ValidateNetwork(profile.Interface, profile.Peer, profile.RoutingRules, true);
        return new TunnelConfiguration(source, profile.Interface, profile.Peer, profile.RoutingRules, TunnelTransport.AmneziaWG2, profile.Id, profile.ProfileRevision, profile.Parameters);
    }

    /// <summary>
    /// Checks a single node profile and reports every failure as null rather than an exception. It
    /// requires the AmneziaWG protocol string, the enabled flag, a priority from 1 to 255, a stored
    /// revision that matches the recomputed one, valid parameters at MTU 1280, routes equal to the
    /// source's, and a trusted host on port 51820 only.
    /// </summary>
    public static DeviceTransportProfile? ValidateAmneziaProfile(DeviceConfiguration source, DeviceTransportProfile? profile, string? displayName = null)
    {
        if (profile is null || profile.Protocol != "amneziawg-3.1" || !profile.Enabled || profile.Priority is < 1 or > 255 || !MatchesRevision(profile.ProfileRevision) || profile.ProfileRevision != Revision(profile) || profile.Parameters is null || !Validates(profile.Parameters, profile.Interface.Mtu) || !SameRoutes(profile.RoutingRules, source.RoutingRules) || !IsTrustedNodeEndpoint(profile.Peer.Endpoint, 51820))
        {
            return null;
        }
        // ValidateNetwork signals failure by throwing; catching here keeps this method's contract
        // of returning null.
        try { ValidateNetwork(profile.Interface, profile.Peer, profile.RoutingRules, true); } catch (InvalidOperationException) { return null; }
        // A display name longer than 80 characters after trimming rejects the whole profile. A
        // blank or missing name is allowed.
        return string.IsNullOrWhiteSpace(displayName) || displayName.Trim().Length <= 80 ? profile : null;
    }

    /// <summary>
    /// Expiry is checked again because an instance can outlive the moment it was validated. The
    /// private key must decode to exactly 32 bytes, just like the peer key.
    /// </summary>
    public string BuildWgQuick(string privateKey, DateTimeOffset? now = null)
    {
        ValidateWireGuardKey(privateKey, "设备私钥无效。");
        if (Source.ExpiresAt.HasValue && Source.ExpiresAt.Value <= (now ?? DateTimeOffset.UtcNow))
        {
            throw new InvalidOperationException("VPN 配置已过期，请重新同步。");
        }
        var builder = new StringBuilder()
            .AppendLine("[Interface]")
            .Append("PrivateKey = ").AppendLine(privateKey)
            .Append("Address = ").AppendLine(string.Join(", ", InterfaceAddresses));
        // The DNS line is omitted entirely when there are no servers; it is never written with an
        // empty value.
        if (DnsServers.Count > 0)
        {
            builder.Append("DNS = ").AppendLine(string.Join(", ", DnsServers));
        }
        builder.Append("MTU = ").AppendLine(Mtu.ToString());
        var awg = AmneziaParameters;
        // Only AmneziaWG instances carry parameters, so a WireGuard instance produces no Jc/S/H/I
        // lines.
        if (awg is not null)
        {
            builder.Append("Jc = ").AppendLine(awg.Jc.ToString()).Append("Jmin = ").AppendLine(awg.Jmin.ToString()).Append("Jmax = ").AppendLine(awg.Jmax.ToString()).Append("S1 = ").AppendLine(awg.S1.ToString()).Append("S2 = ").AppendLine(awg.S2.ToString()).Append("S3 = ").AppendLine(awg.S3.ToString()).Append("S4 = ").AppendLine(awg.S4.ToString()).Append("H1 = ").AppendLine(awg.H1).Append("H2 = ").AppendLine(awg.H2).Append("H3 = ").AppendLine(awg.H3).Append("H4 = ").AppendLine(awg.H4);
            if (!string.IsNullOrWhiteSpace(awg.HeaderProtectionKey))
            {
                builder.Append("HeaderProtectionKey = ").AppendLine(awg.HeaderProtectionKey);
            }
            // Each empty tag is skipped, but the numbering follows the slot and not the count
            // written. With an empty I2 and a non-empty I3, the output contains I1 and I3 only.
            var tags = new[] { awg.I1, awg.I2, awg.I3, awg.I4, awg.I5 };
            for (var index = 0; index < tags.Length; index++)
            {
                if (tags[index].Length > 0) builder.Append('I').Append(index + 1).Append(" = ").AppendLine(tags[index]);
            }
        }
        // The blank line separates the Interface section from the Peer section. AllowedIPs comes
        // from GlobalCidrs, which validation restricts to the two default routes.
        builder.AppendLine().AppendLine("[Peer]")
            .Append("PublicKey = ").AppendLine(PeerPublicKey)
            .Append("Endpoint = ").AppendLine(Endpoint)
            .Append("AllowedIPs = ").AppendLine(string.Join(", ", GlobalCidrs));
        // A keepalive of 0 means the key is left out of the output.
        if (PersistentKeepalive > 0)
        {
            builder.Append("PersistentKeepalive = ").AppendLine(PersistentKeepalive.ToString());
        }
        return builder.ToString();
    }

    /// <summary>
    /// Splits "host:port" or "[ipv6]:port". For example, "[::1]:51820" gives host "::1" and port
    /// 51820. An unbracketed value containing another colon, such as a bare IPv6 address, is
    /// rejected. Any whitespace anywhere fails.
    /// </summary>
    public static bool TryParseEndpoint(string value, out string host, out int port)
    {
        host = string.Empty;
        port = 0;
        if (string.IsNullOrWhiteSpace(value) || value.Any(char.IsWhiteSpace)) return false;
        string portText;
        if (value[0] == '[')
        {
            var close = value.IndexOf(']');
            // This rejects "[]:1" (empty host), "[::1]:" (no port text) and "[::1]x80" (no colon
            // after the bracket).
            if (close <= 1 || close + 2 >= value.Length || value[close + 1] != ':') return false;
            host = value[1..close];
            portText = value[(close + 2)..];
            if (!IPAddress.TryParse(host, out var ipv6) || ipv6.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6) return false;
        }
        else
        {
            var separator = value.LastIndexOf(':');
            // Using the last colon means the port is taken from after it. Separator positions 0
            // and the final index stand for an empty host and an empty port.
            if (separator <= 0 || separator == value.Length - 1) return false;
            host = value[..separator];
            portText = value[(separator + 1)..];
            if (host.Contains(':', StringComparison.Ordinal)) return false;
        }
        // Port 0 and values above 65535 fail. On failure, host may still hold the split-out text.
        return host.Length > 0 && int.TryParse(portText, out port) && port is >= 1 and <= 65535;
    }

    /// <summary>
    /// The port check comes before the host check, so a trusted host on a port that is not listed
    /// still fails.
    /// </summary>
    public static bool IsTrustedNodeEndpoint(string value, params int[] allowedPorts) =>
        TryParseEndpoint(value, out var host, out var port)
        && allowedPorts.Contains(port)
        && IsTrustedNodeHost(host);

    /// <summary>
    /// Input is trimmed and lowercased, then accepted if it is one fixed IPv4 literal, or the fixed
    /// base domain or any subdomain of it. The 253-character limit and the 1-to-63-character label
    /// rules follow DNS name limits.
    /// </summary>
    public static bool IsTrustedNodeHost(string? host)
    {
        var normalized = host?.Trim().ToLowerInvariant();
        if (normalized is null or { Length: 0 or > 253 }) return false;
        if (normalized == "203.0.113.10") return true;
        if (normalized != "tunnel-gateway.example" && !normalized.EndsWith(".tunnel-gateway.example", StringComparison.Ordinal))
        {
            return false;
        }
        // Each label, including the base domain's own labels, must be letters, digits or hyphens
        // and must not start or end with a hyphen. "a..tunnel" fails because it has an empty
        // label.
        return normalized.Split('.').All(label => label.Length is >= 1 and <= 63
            && label[0] != '-'
            && label[^1] != '-'
            && label.All(character => character is >= 'a' and <= 'z' or >= '0' and <= '9' or '-'));
    }

    /// <summary>
    /// Shared by both factories. Schema version 2 and "ready" for both gateway and peer are
    /// compared exactly. An expiry equal to now already counts as expired.
    /// </summary>
    private static void ValidateBase(DeviceConfiguration source, DateTimeOffset? now)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (source.SchemaVersion != 2)
        {
            throw new InvalidOperationException("只支持 schema v2 VPN 配置，请重新同步。");
        }
        if (!source.GatewayStatus.Equals("ready", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("VPN 网关尚未就绪。");
        }
        if (!source.PeerStatus.Equals("ready", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("这台设备的 VPN 凭据尚未就绪。");
        }
        if (source.ExpiresAt is { } expiresAt && expiresAt <= (now ?? DateTimeOffset.UtcNow))
        {
            throw new InvalidOperationException("VPN 配置已过期，请重新同步。");
        }
    }

    /// <summary>
    /// requiresAmneziaMtu switches the MTU rule between an exact 1280 and the range 576 to 9000.
    /// Every address, DNS server and route is checked before the endpoint, so the first bad item
    /// determines the message.
    /// </summary>
    private static void ValidateNetwork(DeviceInterfaceConfiguration interfaceConfiguration, DevicePeerConfiguration peer, DeviceRoutingRules routingRules, bool requiresAmneziaMtu)
    {
        ValidateWireGuardKey(peer.PublicKey, "VPN 网关公钥无效。");
        foreach (var address in interfaceConfiguration.Addresses)
        {
            ValidateCidr(address, "VPN 设备地址无效");
        }
        foreach (var dns in interfaceConfiguration.DnsServers)
        {
            if (!IPAddress.TryParse(dns, out _)) throw new InvalidOperationException($"DNS 服务器地址无效：{dns}");
        }
        foreach (var cidr in routingRules.IncludedCIDRs)
        {
            ValidateCidr(cidr, "VPN 全局路由无效");
        }
        var defaults = routingRules.IncludedCIDRs.Distinct(StringComparer.Ordinal).ToArray();
        if (defaults.Length != 2 || !defaults.Contains("0.0.0.0/0", StringComparer.Ordinal) || !defaults.Contains("::/0", StringComparer.Ordinal))
        {
            throw new InvalidOperationException("全局代理规则必须同时包含 IPv4 和 IPv6 默认路由。");
        }
        if (!TryParseEndpoint(peer.Endpoint, out _, out var _)) throw new InvalidOperationException("VPN 网关地址无效。");
        if (requiresAmneziaMtu ? interfaceConfiguration.Mtu != 1280 : interfaceConfiguration.Mtu is < 576 or > 9000) throw new InvalidOperationException("VPN MTU 设置无效。");
        if (peer.PersistentKeepalive is < 0 or > 65535) throw new InvalidOperationException("VPN 保活间隔无效。");
        // A null peer name is allowed. A present name must be non-blank, at most 80 characters and
        // free of control characters.
        if (peer.DisplayName is not null && (peer.DisplayName.Length > 80 || peer.DisplayName.Any(char.IsControl) || peer.DisplayName.Trim().Length == 0))
        {
            throw new InvalidOperationException("VPN 节点名称无效。");
        }
    }

    /// <summary>
    /// Fallback path used when no server-node list exists. It requires one to four profiles with
    /// unique ids and unique priorities, each carrying a valid self-revision. It accepts only the
    /// two known id/protocol pairs, each with its fixed endpoint. Any unknown profile makes the
    /// whole set unusable.
    /// </summary>
    private static DeviceTransportProfile? ValidatedAmneziaProfile(DeviceConfiguration source)
    {
        var configuration = source.TransportProfiles;
        if (configuration is null || configuration.DefaultProfileId != "wireguard-main" || configuration.Profiles.Length is < 1 or > 4 || !MatchesRevision(configuration.Revision))
        {
            return null;
        }
        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        var priorities = new HashSet<int>();
        DeviceTransportProfile? wireGuard = null;
        DeviceTransportProfile? amnezia = null;
        foreach (var profile in configuration.Profiles)
        {
            if (!identifiers.Add(profile.Id) || !priorities.Add(profile.Priority) || profile.Priority is < 1 or > 255 || !MatchesRevision(profile.ProfileRevision) || profile.ProfileRevision != Revision(profile))
            {
                return null;
            }
            if (profile.Id == "wireguard-main" && profile.Protocol == "wireguard")
            {
                // The WireGuard profile must not carry AmneziaWG parameters.
                if (profile.Parameters is not null || profile.Peer.Endpoint != "api.tunnel-gateway.example:443") return null;
                wireGuard = profile;
            }
            else if (profile.Id == "awg-fallback-1" && profile.Protocol == "amneziawg-3.1")
            {
                if (profile.Peer.Endpoint != "api.tunnel-gateway.example:51820" || profile.Parameters is null || !Validates(profile.Parameters, profile.Interface.Mtu)) return null;
                amnezia = profile;
            }
            else
            {
                return null;
            }
        }
        // The WireGuard entry has to mirror the top-level source exactly, in interface, key,
        // endpoint, keepalive and routes, so the profile set cannot diverge from the main config.
        // The set-wide revision is checked last, after every per-profile revision has passed.
        if (wireGuard is null || !wireGuard.Enabled || !SameInterface(wireGuard.Interface, source.Interface) || wireGuard.Peer.PublicKey != source.Peer.PublicKey || wireGuard.Peer.Endpoint != source.Peer.Endpoint || wireGuard.Peer.PersistentKeepalive != source.Peer.PersistentKeepalive || !SameRoutes(wireGuard.RoutingRules, source.RoutingRules) || configuration.Revision != Revision(configuration))
        {
            return null;
        }
        // A disabled AmneziaWG profile yields null, and so does a set that has none.
        return amnezia is { Enabled: true } ? amnezia : null;
    }

    private static bool Validates(AmneziaWG2Parameters value, int mtu)
    {
        if (mtu != 1280 || value.Jc is < 1 or > 128 || value.Jmin < 1 || value.Jmin > value.Jmax || value.Jmax >= mtu || new[] { value.S1, value.S2, value.S3, value.S4 }.Any(item => item is < 0 or > 65535) || value.S1 + 56 == value.S2 || string.IsNullOrWhiteSpace(value.HeaderProtectionKey) || !ValidateHeaderProtectionKey(value.HeaderProtectionKey) || new[] { value.S1, value.S2, value.S3, value.S4 }.Any(item => item < 12))
        {
            return false;
        }
        var headers = new[] { value.H1, value.H2, value.H3, value.H4 }.Select(ParseHeader).ToArray();
        if (headers.Any(header => header is null)) return false;
        for (var left = 0; left < headers.Length; left++)
        {
            for (var right = left + 1; right < headers.Length; right++)
            {
                // This is the closed-interval overlap test. H1 "1-100" and H2 "50-200" overlap
                // because 1 <= 200 and 50 <= 100, so they are rejected. Ranges that only touch,
                // such as 100 and 100-200, also count as overlapping.
                if (headers[left]!.Value.Minimum <= headers[right]!.Value.Maximum && headers[right]!.Value.Minimum <= headers[left]!.Value.Maximum) return false;
            }
        }
        return new[] { value.I1, value.I2, value.I3, value.I4, value.I5 }.All(item => Encoding.UTF8.GetByteCount(item) <= 512 && ObfuscationTagPattern.IsMatch(item));
    }

    private static bool ValidateHeaderProtectionKey(string value)
    {
        // The round-trip compare rejects any non-canonical encoding, for example one with embedded
        // whitespace, which FromBase64String would otherwise ignore. A 32-byte key encodes to 44
        // characters.
        try
        {
            var key = Convert.FromBase64String(value);
            return key.Length == 32 && Convert.ToBase64String(key).Equals(value, StringComparison.Ordinal);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static (uint Minimum, uint Maximum)? ParseHeader(string value)
    {
        if (!HeaderPattern.IsMatch(value)) return null;
        var parts = value.Split('-', 2);
        // A single number yields a one-value range, so "5" gives (5, 5). Ten-digit values above
        // uint.MaxValue, such as "9999999999", fail TryParse. A reversed range like "9-3" returns
        // null.
        if (!uint.TryParse(parts[0], out var minimum) || !uint.TryParse(parts.Length == 2 ? parts[1] : parts[0], out var maximum) || minimum > maximum)
        {
            return null;
        }
        return (minimum, maximum);
    }

    /// <summary>
    /// Order matters here: the same addresses in a different order count as a different interface.
    /// </summary>
    private static bool SameInterface(DeviceInterfaceConfiguration left, DeviceInterfaceConfiguration right) =>
        left.Mtu == right.Mtu && left.Addresses.SequenceEqual(right.Addresses, StringComparer.Ordinal) && left.DnsServers.SequenceEqual(right.DnsServers, StringComparer.Ordinal);

    private static bool SameRoutes(DeviceRoutingRules left, DeviceRoutingRules right) =>
        left.Revision == right.Revision && left.IncludedCIDRs.SequenceEqual(right.IncludedCIDRs, StringComparer.Ordinal);

    private static bool MatchesRevision(string value) => RevisionPattern.IsMatch(value);

    /// <summary>
    /// The hash covers every profile field except profileRevision itself, which is the value being
    /// checked. SortedDictionary with ordinal keys fixes the JSON key order, so equal content
    /// always hashes the same.
    /// </summary>
    private static string Revision(DeviceTransportProfile profile)
    {
        var canonical = new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["enabled"] = profile.Enabled,
            ["id"] = profile.Id,
            ["interface"] = CanonicalInterface(profile.Interface),
            ["peer"] = CanonicalPeer(profile.Peer),
            ["priority"] = profile.Priority,
            ["protocol"] = profile.Protocol,
            ["routingRules"] = CanonicalRoutes(profile.RoutingRules),
        };
        if (profile.Parameters is not null) canonical["parameters"] = CanonicalParameters(profile.Parameters);
        return HashCanonical(canonical);
    }

    /// <summary>
    /// Unlike the private Revision overload, this includes profileRevision, matching the
    /// per-profile form hashed into the set-wide revision.
    /// </summary>
    public static object CanonicalProfile(DeviceTransportProfile profile)
    {
        var canonical = new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["enabled"] = profile.Enabled,
            ["id"] = profile.Id,
            ["interface"] = CanonicalInterface(profile.Interface),
            ["peer"] = CanonicalPeer(profile.Peer),
            ["priority"] = profile.Priority,
            ["profileRevision"] = profile.ProfileRevision,
            ["protocol"] = profile.Protocol,
            ["routingRules"] = CanonicalRoutes(profile.RoutingRules),
        };
        if (profile.Parameters is not null) canonical["parameters"] = CanonicalParameters(profile.Parameters);
        return canonical;
    }

    /// <summary>
    /// The set revision hashes the default id and every profile in list order. Each profile
    /// includes its own profileRevision, so changing any field changes both hashes, and reordering
    /// profiles changes the set hash.
    /// </summary>
    private static string Revision(DeviceTransportProfiles configuration)
    {
        var profiles = configuration.Profiles.Select(profile =>
        {
            var canonical = new SortedDictionary<string, object?>(StringComparer.Ordinal)
            {
                ["enabled"] = profile.Enabled,
                ["id"] = profile.Id,
                ["interface"] = CanonicalInterface(profile.Interface),
                ["peer"] = CanonicalPeer(profile.Peer),
                ["priority"] = profile.Priority,
                ["profileRevision"] = profile.ProfileRevision,
                ["protocol"] = profile.Protocol,
                ["routingRules"] = CanonicalRoutes(profile.RoutingRules),
            };
            if (profile.Parameters is not null) canonical["parameters"] = CanonicalParameters(profile.Parameters);
            return canonical;
        }).ToArray();
        return HashCanonical(new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["defaultProfileId"] = configuration.DefaultProfileId,
            ["profiles"] = profiles,
        });
    }

    private static SortedDictionary<string, object?> CanonicalInterface(DeviceInterfaceConfiguration value) => new(StringComparer.Ordinal)
    {
        ["addresses"] = value.Addresses,
        ["dnsServers"] = value.DnsServers,
        ["mtu"] = value.Mtu,
    };

    private static SortedDictionary<string, object?> CanonicalPeer(DevicePeerConfiguration value) => new(StringComparer.Ordinal)
    {
        ["endpoint"] = value.Endpoint,
        ["persistentKeepalive"] = value.PersistentKeepalive,
        ["publicKey"] = value.PublicKey,
    };

    private static SortedDictionary<string, object?> CanonicalRoutes(DeviceRoutingRules value) => new(StringComparer.Ordinal)
    {
        ["includedCIDRs"] = value.IncludedCIDRs,
        ["revision"] = value.Revision,
    };

    /// <summary>
    /// headerProtectionKey is added only when non-null. An absent key and a present key therefore
    /// produce different hashes, even though ordinal sorting would place the key among the others
    /// either way.
    /// </summary>
    private static SortedDictionary<string, object?> CanonicalParameters(AmneziaWG2Parameters value)
    {
        var output = new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["h1"] = value.H1,
            ["h2"] = value.H2,
            ["h3"] = value.H3,
            ["h4"] = value.H4,
            ["i1"] = value.I1,
            ["i2"] = value.I2,
            ["i3"] = value.I3,
            ["i4"] = value.I4,
            ["i5"] = value.I5,
            ["jc"] = value.Jc,
            ["jmax"] = value.Jmax,
            ["jmin"] = value.Jmin,
            ["s1"] = value.S1,
            ["s2"] = value.S2,
            ["s3"] = value.S3,
            ["s4"] = value.S4,
        };
        if (value.HeaderProtectionKey is not null) output["headerProtectionKey"] = value.HeaderProtectionKey;
        return output;
    }

    internal static string HashCanonical(object value)
    {
        var encoded = JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = false, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        return "sha256:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(encoded))).ToLowerInvariant();
    }

    private static void ValidateWireGuardKey(string value, string message)
    {
        try
        {
            // Whitespace is rejected up front because FromBase64String skips it and would
            // otherwise accept a padded key.
            if (value.Any(char.IsWhiteSpace) || Convert.FromBase64String(value).Length != 32)
            {
                throw new InvalidOperationException(message);
            }
        }
        catch (FormatException)
        {
            throw new InvalidOperationException(message);
        }
    }

    private static void ValidateCidr(string value, string label)
    {
        var parts = value.Split('/');
        if (parts.Length != 2 || !IPAddress.TryParse(parts[0], out var address) || !int.TryParse(parts[1], out var prefix))
        {
            throw new InvalidOperationException($"{label}：{value}");
        }
        var maximum = address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 32 : 128;
        if (prefix < 0 || prefix > maximum)
        {
            throw new InvalidOperationException($"{label}：{value}");
        }
    }

    /// <summary>
    /// Ordinal, order-preserving de-duplication, so ["a", "b", "a"] becomes ["a", "b"].
    /// </summary>
    private static string[] Unique(IEnumerable<string> values) => values.Distinct(StringComparer.Ordinal).ToArray();
}
