/*
 * Records describing a set of server nodes, each with location data and optional per-protocol
 * settings.
 */
using System.Text.Json.Serialization;

namespace Ralvobex.Windows.Core;

public sealed record DeviceServerNodes(
    int SchemaVersion,
    string Revision,
    string DefaultNodeId,
    DeviceServerNode[] Nodes
);

public sealed record DeviceServerNode(
    string Id,
    string DisplayName,
    string City,
    string CountryCode,
    DeviceServerNodeProtocols Protocols);

/// <summary>
/// Every protocol slot defaults to null when omitted, so a node can carry any subset of the four.
/// </summary>
public sealed record DeviceServerNodeProtocols(
    DeviceTransportProfile? Amneziawg31 = null,
    DeviceTransportProfile? Amneziawg2 = null,
    DeviceMieruProfile? Mieru = null,
    DeviceRealityProfile? Reality = null);
