/*
 * Keeps a process-wide table, persisted to disk, that pairs a domain and its real IPv4 address
 * with a fake IPv4 address whose first two bytes are 198 and 18, so the same pairings can be
 * reused after a restart. Remember validates and records a pairing, and Snapshot returns the live
 * entries. Both take one lock, load the file on first use and drop expired entries before acting.
 * Entries last 24 hours, at most 2048 are kept, and each change made by Remember is written back
 * through Dpapi to a file under the common application data folder.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Ralvobex.Windows.Core;
using Microsoft.Win32;

namespace Ralvobex.Windows.TunnelService;

internal sealed partial class TunnelBrokerService : ServiceBase
{
    private interface ITcpTunnelRuntime
    {
        string InterfaceName { get; set; }
        string DnsAddress { get; set; }
        List<EndpointBypass> EndpointBypasses { get; }
    }
}

/// <summary>
/// Carries a short diagnostic code next to the usual exception message.
/// </summary>
internal sealed class TunnelDiagnosticException : InvalidOperationException
{
    public TunnelDiagnosticException(string code, string message)
        : base(message) => Code = code;

    public string Code { get; }
}

internal sealed record LightweightSeedMapping(
    string Domain,
    string FakeIPv4,
    string RealIPv4);

internal sealed record CachedLightweightMapping(
    string Domain,
    string FakeIPv4,
    string RealIPv4,
    DateTimeOffset ExpiresAt);

internal static class LightweightMappingCache
{
    private static readonly TimeSpan MappingLifetime = TimeSpan.FromHours(24);
    /// <summary>
    /// Guards both Mappings and loaded; every access to either happens inside this lock.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web);
    private static readonly string CachePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Ralvobex",
        "Broker",
        "lightweight-mappings.dpapi");
    /// <summary>
    /// Keys are "domain|real", so one domain can hold several real addresses, each with its own
    /// fake address.
    /// </summary>
    private static readonly Dictionary<string, CachedLightweightMapping> Mappings =
        new(StringComparer.Ordinal);
    private const int MaximumMappings = 2048;
    private static bool loaded;

    /// <summary>
    /// Returns copies without ExpiresAt, so callers cannot change the cached entries.
    /// </summary>
    public static LightweightSeedMapping[] Snapshot()
    {
        lock (Gate)
        {
            EnsureLoaded();
            PruneExpired(DateTimeOffset.UtcNow);
            return Mappings.Values
                .Select(mapping => new LightweightSeedMapping(
                    mapping.Domain,
                    mapping.FakeIPv4,
                    mapping.RealIPv4))
                .ToArray();
        }
    }

    public static void Remember(string domain, string fakeIPv4, string realIPv4)
    {
        // Normalizes input before validation, e.g. " Example.COM. " becomes "example.com".
        domain = domain.Trim().TrimEnd('.').ToLowerInvariant();
        // Silently ignores the call unless the fake address is in 198.18 and the real one is an
        // IPv4 address outside it.
        if (!IsValidDomain(domain) ||
            !IPAddress.TryParse(fakeIPv4, out var fake) ||
            !IPAddress.TryParse(realIPv4, out var real) ||
            fake.AddressFamily != AddressFamily.InterNetwork ||
            real.AddressFamily != AddressFamily.InterNetwork ||
            !IsFakeAddress(fake) || IsFakeAddress(real))
        {
            return;
        }

        lock (Gate)
        {
            EnsureLoaded();
            var now = DateTimeOffset.UtcNow;
            PruneExpired(now);
            var key = domain + "|" + real;
            // Skips rewriting the file when the same pairing was stored less than an hour ago. For
            // example, an entry stored at 10:00 expires at 10:00 the next day. At 10:30, now plus
            // 23 hours is 9:30 the next day, so the call returns. At 11:30 it is 10:30, past the
            // expiry, so the entry is refreshed.
            if (Mappings.TryGetValue(key, out var existing) &&
                existing.FakeIPv4 == fake.ToString() &&
                existing.ExpiresAt >= now.AddHours(23))
            {
                return;
            }
            // When the table is full and the key is new, evicts the entry with the earliest
            // expiry, which is the one stored or refreshed least recently.
            if (Mappings.Count >= MaximumMappings && !Mappings.ContainsKey(key))
            {
                var oldest = Mappings.MinBy(pair => pair.Value.ExpiresAt).Key;
                Mappings.Remove(oldest);
            }
            Mappings[key] = new CachedLightweightMapping(
                domain,
                fake.ToString(),
                real.ToString(),
                now + MappingLifetime);
            Save();
        }
    }

    private static void EnsureLoaded()
    {
        if (loaded)
        {
            return;
        }
        // Set before reading, so a missing or unreadable file is never retried, and the next Save
        // replaces it.
        loaded = true;
        try
        {
            if (!File.Exists(CachePath))
            {
                return;
            }
            var protectedBytes = File.ReadAllBytes(CachePath);
            var bytes = Dpapi.Unprotect(protectedBytes);
            try
            {
                var decoded = JsonSerializer.Deserialize<CachedLightweightMapping[]>(
                    bytes,
                    JsonOptions) ?? [];
                var now = DateTimeOffset.UtcNow;
                // Later duplicates of a key overwrite earlier ones, and anything past the cap is
                // ignored.
                foreach (var mapping in decoded.Take(MaximumMappings))
                {
                    if (mapping.ExpiresAt <= now ||
                        !IsValidDomain(mapping.Domain) ||
                        !IPAddress.TryParse(mapping.FakeIPv4, out var fake) ||
                        !IsFakeAddress(fake) ||
                        !IPAddress.TryParse(mapping.RealIPv4, out var real) ||
                        real.AddressFamily != AddressFamily.InterNetwork ||
                        IsFakeAddress(real))
                    {
                        continue;
                    }
                    Mappings[mapping.Domain + "|" + real] = mapping;
                }
            }
            finally
            {
                // Clears the decoded plaintext even when parsing throws.
                CryptographicOperations.ZeroMemory(bytes);
            }
        }
        catch
        {
            // Discards any partially loaded entries, so a bad file leaves an empty table.
            Mappings.Clear();
        }
    }

    private static void PruneExpired(DateTimeOffset now)
    {
        // Copies the keys first, because a Dictionary cannot be changed while it is being
        // enumerated.
        foreach (var key in Mappings
            .Where(pair => pair.Value.ExpiresAt <= now)
            .Select(pair => pair.Key)
            .ToArray())
        {
            Mappings.Remove(key);
        }
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
            var bytes = Dpapi.Protect(
                JsonSerializer.SerializeToUtf8Bytes(Mappings.Values.ToArray(), JsonOptions),
                "Ralvobex lightweight mapping cache");
            // Writes to a side file and then moves it over the cache, so an interrupted write does
            // not truncate the existing file.
            var temporary = CachePath + ".tmp";
            File.WriteAllBytes(temporary, bytes);
            File.Move(temporary, CachePath, overwrite: true);
        }
        catch
        {
            // A missed cache write only weakens restart allocation continuity; it
            // must not affect traffic forwarding or service health.
        }
    }

    /// <summary>
    /// Accepts 1 to 253 characters of lowercase ASCII letters, digits, dots and hyphens only.
    /// </summary>
    private static bool IsValidDomain(string value) =>
        value.Length is > 0 and <= 253 &&
        value.All(character =>
            character is >= 'a' and <= 'z' or >= '0' and <= '9' or '.' or '-');

    private static bool IsFakeAddress(IPAddress address)
    {
        // IPv6 addresses give 16 bytes, so they never count as fake.
        var bytes = address.GetAddressBytes();
        return bytes.Length == 4 && bytes[0] == 198 && bytes[1] == 18;
    }
}
