/*
 * Immutable device configuration record grouping schema and revision identifiers, issue and
 * optional expiry times, status strings, and interface, peer and routing settings.
 */
using System;
using System.Text.Json.Serialization;

namespace Ralvobex.Windows.Core;

/// <summary>
/// The last four parameters default to null when omitted, and System.Text.Json handles each through
/// the converter named in its attribute.
/// </summary>
public sealed record DeviceConfiguration(
    int SchemaVersion,
    string ConfigurationRevision,
    string InstallationId,
    DateTimeOffset IssuedAt,
    DateTimeOffset? ExpiresAt,
    string GatewayStatus,
    string PeerStatus,
    DeviceInterfaceConfiguration Interface,
    DevicePeerConfiguration Peer,
    DeviceRoutingRules RoutingRules,
    [property: JsonConverter(typeof(LenientTransportProfilesConverter))]
    DeviceTransportProfiles? TransportProfiles = null,
    [property: JsonConverter(typeof(LenientMieruProfileConverter))]
    DeviceMieruProfile? MieruProfile = null,
    [property: JsonConverter(typeof(LenientRealityProfileConverter))]
    DeviceRealityProfile? RealityProfile = null,
    [property: JsonConverter(typeof(LenientServerNodesConverter))]
    DeviceServerNodes? ServerNodes = null
);
