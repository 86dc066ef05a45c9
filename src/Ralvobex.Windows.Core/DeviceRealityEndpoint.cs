/*
 * Holds an endpoint host, port and transport as an immutable record; nothing here checks the
 * port's range.
 */
namespace Ralvobex.Windows.Core;

public sealed record DeviceRealityEndpoint(string Host, int Port, string Transport);
