/*
 * Decides whether enrollment must be retried. A retry is needed when the configuration has no
 * Amnezia profile that validates, or when an expected profile id is missing from the uploaded set.
 * The expected ids are a fixed fallback id plus two ids for each validated node: a derived
 * per-node id, skipped for the legacy default node, and the node's own enabled amneziawg-3.1
 * profile id. Each derived or per-node id is kept only if it matches the profile id pattern.
 */
using System.Text.RegularExpressions;

namespace Ralvobex.Windows.Core;

/// <summary>Decides whether transport enrollment must be retried until all expected profiles are uploaded.</summary>
public static class TransportEnrollmentPolicy
{
    public static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);
    /// <summary>
    /// "awg-" followed by 1 to 60 lowercase letters, digits or hyphens, with no hyphen at the start
    /// or end.
    /// </summary>
    private static readonly Regex AwgProfileIdPattern = new("^awg-[a-z0-9](?:[a-z0-9-]{0,58}[a-z0-9])?$", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    public static bool RequiresRetry(DeviceConfiguration? configuration) =>
        TunnelConfiguration.ValidateAmneziaIfAvailable(configuration, null, null) is null;

    public static bool RequiresRetry(
        DeviceConfiguration? configuration, IReadOnlySet<string> uploadedProfileIds)
    {
        var expectedProfileIds = AmneziaRegistrationProfileIds(configuration);
        // An empty uploaded set always needs a retry, because the fallback id is always expected.
        return TunnelConfiguration.ValidateAmneziaIfAvailable(configuration, null, null) is null ||
            !expectedProfileIds.All(uploadedProfileIds.Contains);
    }

    public static IReadOnlyList<string> AmneziaRegistrationProfileIds(
        DeviceConfiguration? configuration)
    {
        var ids = new List<string> { "awg-fallback-1" };
        var nodes = ServerNodeCatalog.ValidatedServerNodes(configuration);
        if (nodes is not null)
        {
            foreach (var node in nodes.Nodes)
            {
                if (node.Id != ServerNodeCatalog.LegacyDefaultNodeId)
                {
                    // A node "osaka" yields "awg-osaka-1"; ids that fail the pattern are dropped
                    // silently.
                    AddIfValid(ids, "awg-" + node.Id + "-1");
                }

                var profile = node.Protocols.Amneziawg31;
                if (profile is
                    {
                        Protocol: "amneziawg-3.1",
                        Enabled: true
                    })
                {
                    AddIfValid(ids, profile.Id);
                }
            }
        }

        // Distinct keeps the first occurrence of each id, so the fallback id stays first.
        return ids.Distinct(StringComparer.Ordinal).ToArray();
    }

    public static bool IsValidAmneziaProfileId(string? profileId) =>
        profileId is not null && AwgProfileIdPattern.IsMatch(profileId);

    private static void AddIfValid(ICollection<string> profileIds, string profileId)
    {
        if (IsValidAmneziaProfileId(profileId))
        {
            profileIds.Add(profileId);
        }
    }
}
