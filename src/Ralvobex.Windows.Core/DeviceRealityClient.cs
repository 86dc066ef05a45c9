/*
 * Holds a client implementation name and minimum version as an immutable, value-compared record.
 */
namespace Ralvobex.Windows.Core;

public sealed record DeviceRealityClient(string Implementation, string MinimumVersion);
