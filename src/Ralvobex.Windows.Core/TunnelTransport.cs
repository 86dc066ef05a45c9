/*
 * Tunnel protocols and proxy modes; AmneziaWG2 shares AmneziaWg's value, so both names parse to
 * one member.
 */
namespace Ralvobex.Windows.Core;

public enum TunnelTransport
{
    WireGuard,
    AmneziaWg,
    AmneziaWG2 = AmneziaWg,
    Mieru,
    Reality,
}

public enum ProxyMode
{
    Global,
    Lightweight,
}
