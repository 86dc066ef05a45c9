/*
 * Immutable record of one peer's public key, endpoint, keepalive value and display name.
 */
namespace Ralvobex.Windows.Core;

public sealed record DevicePeerConfiguration(
    string PublicKey,
    string Endpoint,
    int PersistentKeepalive,
    string DisplayName);
