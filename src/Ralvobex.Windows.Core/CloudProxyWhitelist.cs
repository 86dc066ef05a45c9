/*
 * Models a versioned cloud proxy whitelist and validates it into one ordered keyword list.
 * MergedKeywords checks the snapshot, then every group and keyword, and returns null on the first
 * violation, so a partly bad list is rejected whole. The fetch and cache records pair a snapshot
 * with its ETag.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ralvobex.Windows.Core;

public sealed record ProxyWhitelistMetadata(int Revision, string Path)
{
    /// <summary>
    /// Requires a positive revision and an exact, case-sensitive path match.
    /// </summary>
    public bool IsValid => Revision > 0 && Path.Equals("/v1/client/proxy-whitelist", StringComparison.Ordinal);
}

public sealed record CloudProxyWhitelistGroup(
    string Id,
    string DisplayName,
    int Revision,
    string[] Keywords);

public sealed record CloudProxyWhitelist(
    int SchemaVersion,
    int Revision,
    DateTimeOffset PublishedAt,
    CloudProxyWhitelistGroup[] Groups)
{
    /// <summary>
    /// Passing expectedRevision 7 rejects a snapshot whose Revision is 8.
    /// </summary>
    public IReadOnlyList<string>? MergedKeywords(
        int? expectedRevision = null)
    {
        if (SchemaVersion != 1 || Revision <= 0 || (expectedRevision is { } expected && Revision != expected) ||
            Groups is null || Groups.Length is 0 or > 128)
            return null;
        var groupIds = new HashSet<string>(StringComparer.Ordinal);
        var merged = new HashSet<string>(StringComparer.Ordinal);
        var ordered = new List<string>();
        foreach (var group in Groups)
        {
            if (group is null || group.Revision <= 0 || string.IsNullOrWhiteSpace(group.DisplayName) ||
                group.DisplayName.Length > 64 || !CloudProxyWhitelistPolicy.IsValidGroupId(group.Id) ||
                !groupIds.Add(group.Id) || group.Keywords is null || group.Keywords.Length is 0 or > 512)
                return null;
            foreach (var keyword in group.Keywords)
            {
                var normalized = LightweightDomainPolicy.NormalizeKeyword(keyword);
                // Each keyword must already be in normalized form and be unique across all groups.
                if (normalized is null || !normalized.Equals(keyword, StringComparison.Ordinal) || !merged.Add(normalized))
                    return null;
                ordered.Add(normalized);
            }
        }
        return ordered.Count > 0 ? ordered : null;
    }
}

public sealed record ProxyWhitelistFetchResult(
    CloudProxyWhitelist? Snapshot,
    string? ETag,
    bool NotModified);

public sealed record CachedCloudProxyWhitelist(
    CloudProxyWhitelist Snapshot,
    string ETag);

internal static class CloudProxyWhitelistPolicy
{
    /// <summary>
    /// Lowercase letters, digits or hyphens, starting with a letter: "eu-1" passes, "1eu" fails.
    /// </summary>
    public static bool IsValidGroupId(string? value) =>
        value is { Length: > 0 and <= 64 } && value[0] is >= 'a' and <= 'z' &&
        value.All(character => character is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-');
}
