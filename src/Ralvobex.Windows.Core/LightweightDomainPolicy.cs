/*
 * Normalizes the keyword lists of the lightweight proxy mode. Each keyword is trimmed, lower-cased
 * and kept only if it is a label-like token. Merged lists are deduplicated in order and capped at
 * the maximum.
 */
namespace Ralvobex.Windows.Core;

/// <summary>Keyword rules of the lightweight (whitelist) proxy mode, the same ones the broker enforces.</summary>
public static class LightweightDomainPolicy
{
    public const int MaximumKeywords = 128;

    public static IReadOnlyList<string> BundledFallbackKeywords { get; } =
    [
        "google",
        "youtube",
        "github",
        "wikipedia",
        "twitter",
        "telegram",
        "openai",
    ];

    /// <summary>
    /// Accepts 1 to 63 characters from a–z, 0–9 and '-', with no hyphen at either end. For example
    /// " GitHub " becomes "github", while "open_ai", "-x" and an empty string give null.
    /// </summary>
    public static string? NormalizeKeyword(string? value)
    {
        var normalized = value?.Trim().ToLowerInvariant();
        return normalized is { Length: >= 1 and <= 63 } && normalized[0] != '-' && normalized[^1] != '-' &&
            normalized.All(character => character is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-')
                ? normalized
                : null;
    }

    /// <summary>
    /// Invalid entries are dropped before deduplication and the cap, so up to 128 valid unique
    /// keywords survive, in the order they first appear.
    /// </summary>
    public static IReadOnlyList<string> NormalizeUserKeywords(IEnumerable<string> keywords) =>
        keywords.Select(NormalizeKeyword).OfType<string>().Distinct(StringComparer.Ordinal).Take(MaximumKeywords).ToArray();

    /// <summary>
    /// Cloud keywords come first. When the combined list exceeds 128, the user's keywords are the
    /// ones cut off.
    /// </summary>
    public static IReadOnlyList<string> EffectiveKeywords(IEnumerable<string> cloudKeywords, IEnumerable<string> userKeywords) =>
        NormalizeUserKeywords(cloudKeywords.Concat(userKeywords));
}
