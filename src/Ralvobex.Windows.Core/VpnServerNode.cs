/*
 * Immutable record describing one selectable server node and whether it is the default.
 */
namespace Ralvobex.Windows.Core;

public sealed record VpnServerNode(
    string Id,
    string DisplayName,
    string City,
    string CountryCode,
    bool IsDefault);
