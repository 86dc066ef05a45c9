/*
 * Immutable record pairing a revision string with included CIDRs; array equality is by reference.
 */
namespace Ralvobex.Windows.Core;

public sealed record DeviceRoutingRules(
    string Revision,
    string[] IncludedCIDRs);
