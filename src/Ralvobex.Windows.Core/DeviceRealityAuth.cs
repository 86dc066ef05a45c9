/*
 * Holds an authentication type and UUID as an immutable, value-compared record.
 */
namespace Ralvobex.Windows.Core;

public sealed record DeviceRealityAuth(string Type, string Uuid);
