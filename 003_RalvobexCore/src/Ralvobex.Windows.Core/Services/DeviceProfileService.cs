using System.Security.Cryptography;
using System.Text.Encodings.Web;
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

public sealed record DeviceRealityEndpoint(
    string Host,
    int Port,
    string Transport);

public sealed record DeviceRealityTls(
    string ServerName,
    string Fingerprint,
    string AlpnPolicy,
    bool VerifyCertificate,
    string PublicKeySha256,
    string ShortId);

public sealed record DeviceRealityAuth(
    string UserId,
    string Flow);

public sealed record DeviceRealityClient(
    string Implementation,
    string MinimumVersion);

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

public sealed record DeviceMieruRoutingRules(
    string Revision,
    string[] SupportedModes,
    string[] IncludedCIDRs);
