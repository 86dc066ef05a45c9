/*
 * Groups the TLS setting strings into one immutable record; none of them are validated here.
 */
namespace Ralvobex.Windows.Core;

public sealed record DeviceRealityTls(string ServerName, string PublicKey, string ShortId, string Fingerprint, string Flow, string Mldsa65Verify);
