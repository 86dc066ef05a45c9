/*
 * Holds the JSON shapes for device registration: a request with the device's public key and app
 * and OS details, and a response wrapping the device record with its peer and gateway status.
 */
using System.Text.Json.Serialization;

namespace Ralvobex.Windows.Core;

/// <summary>
/// When TransportPublicKeys is null, which is its default, System.Text.Json leaves the property out
/// of the request entirely.
/// </summary>
public sealed record DeviceRegistrationRequest(
    string PublicKey,
    string Platform,
    string DeviceModel,
    string OsVersion,
    string AppVersion,
    string AppBuild,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    DeviceTransportPublicKey[]? TransportPublicKeys = null);

public sealed record ClientDevice(
    string InstallationId,
    string Platform,
    string DeviceModel,
    string OsVersion,
    string AppVersion,
    string AppBuild,
    string PeerStatus,
    string PeerStatusMessage,
    string GatewayStatus,
    bool ConfigurationReady,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

public sealed record DeviceRegistrationResponse(ClientDevice Device);
