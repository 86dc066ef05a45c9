/*
 * Describes one transport profile: its identity, protocol, whether it is enabled, priority and
 * revision, plus interface, peer and routing settings.
 */
namespace Ralvobex.Windows.Core;

/// <summary>
/// Parameters is optional and is null when a caller leaves it out.
/// </summary>
public sealed record DeviceTransportProfile(string Id, string Protocol, bool Enabled, int Priority, string ProfileRevision, DeviceInterfaceConfiguration Interface, DevicePeerConfiguration Peer, DeviceRoutingRules RoutingRules, AmneziaWG2Parameters Parameters = null);
