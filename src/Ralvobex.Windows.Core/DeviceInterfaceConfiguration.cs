/*
 * Immutable record of interface addresses, DNS servers and MTU; array members compare by
 * reference.
 */
namespace Ralvobex.Windows.Core;

public sealed record DeviceInterfaceConfiguration(
    string[] Addresses,
    string[] DnsServers,
    int Mtu);
