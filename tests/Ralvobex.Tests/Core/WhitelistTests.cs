/*
 * Tests the keyword rules behind lightweight routing. These cover merging a cloud whitelist into
 * one keyword list, normalizing single and user-supplied keywords, and combining cloud and user
 * keywords under a 128-entry cap. CloudProxyWhitelist rejects a whole list on any bad entry, while
 * LightweightDomainPolicy drops bad user entries one by one.
 */
using Ralvobex.Windows.Core;

namespace Ralvobex.Tests.Core;

public class WhitelistTests
{
    /// <summary>
    /// Builds a schema-1 whitelist with one group. MergedKeywords(3) succeeds and MergedKeywords(4)
    /// returns null, so the argument must equal the 3 given here.
    /// </summary>
    private static CloudProxyWhitelist Whitelist(params string[] keywords) =>
        new(1, 3, DateTimeOffset.UtcNow, [new CloudProxyWhitelistGroup("search", "搜索", 1, keywords)]);

    [Fact]
    public void CloudWhitelistMergesValidKeywords()
    {
        Assert.Equal(["google", "bing"], Whitelist("google", "bing").MergedKeywords(3));
        Assert.Null(Whitelist("google", "bing").MergedKeywords(4));
        // A duplicate, an upper-case keyword or a schema version other than 1 nulls the whole
        // merged list, not just the offending entry.
        Assert.Null(Whitelist("google", "google").MergedKeywords());
        Assert.Null(Whitelist("Google").MergedKeywords());
        Assert.Null((Whitelist("google") with { SchemaVersion = 2 }).MergedKeywords());
    }

    [Fact]
    public void KeywordRulesMatchTheBroker()
    {
        // Keywords are trimmed and lower-cased. A leading hyphen, inner space, dot, 64 characters
        // or null all give null, while inner hyphens and digits pass.
        Assert.Equal("github", LightweightDomainPolicy.NormalizeKeyword("  GitHub "));
        Assert.Equal("a-1", LightweightDomainPolicy.NormalizeKeyword("a-1"));
        Assert.Null(LightweightDomainPolicy.NormalizeKeyword("-github"));
        Assert.Null(LightweightDomainPolicy.NormalizeKeyword("git hub"));
        Assert.Null(LightweightDomainPolicy.NormalizeKeyword("github.com"));
        Assert.Null(LightweightDomainPolicy.NormalizeKeyword(new string('a', 64)));
        Assert.Null(LightweightDomainPolicy.NormalizeKeyword(null));
        // "X" becomes x, "bad key" is dropped, and the later "x" is dropped as a duplicate of the
        // first, so first-seen order is kept.
        Assert.Equal(["x", "y"], LightweightDomainPolicy.NormalizeUserKeywords(["X", "bad key", "y", "x"]));
    }

    [Fact]
    public void EffectiveKeywordsMergeCloudAndUserWithinTheBrokerLimit()
    {
        // Cloud keywords come first, then user keywords not already present, so google appears
        // once.
        Assert.Equal(["google", "wiki"], LightweightDomainPolicy.EffectiveKeywords(["google"], ["wiki", "google"]));
        var many = Enumerable.Range(0, 200).Select(index => $"k{index}").ToArray();
        // 200 cloud keywords plus one user keyword are cut to 128 in total.
        Assert.Equal(128, LightweightDomainPolicy.EffectiveKeywords(many, ["extra"]).Count);
        Assert.NotEmpty(LightweightDomainPolicy.BundledFallbackKeywords);
        // Every bundled fallback keyword must already be in normalized form.
        Assert.All(LightweightDomainPolicy.BundledFallbackKeywords, keyword => Assert.Equal(keyword, LightweightDomainPolicy.NormalizeKeyword(keyword)));
    }
}
