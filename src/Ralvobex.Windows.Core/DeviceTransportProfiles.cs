/*
 * Bundles a revision, a default profile id and the profile array; nothing here checks that the id
 * matches a profile.
 */
namespace Ralvobex.Windows.Core;

/// <summary>
/// Record equality compares the Profiles array by reference, not by its contents.
/// </summary>
public sealed record DeviceTransportProfiles(string Revision, string DefaultProfileId, DeviceTransportProfile[] Profiles);
