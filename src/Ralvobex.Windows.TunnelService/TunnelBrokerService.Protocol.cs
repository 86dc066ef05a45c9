/*
 * Defines the records the tunnel broker service works with: an incoming request with nullable
 * string fields, a response carrying a success flag, an optional error and optional health,
 * per-transport configuration wrappers for Mieru and Reality profiles, and a runtime health
 * snapshot of traffic, DNS and memory counters. The Mieru counters in the snapshot default to
 * zero, so it can be built without them.
 */
using System.IO.Pipes;
using System.Buffers;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;
using Ralvobex.Windows.Core;

namespace Ralvobex.Windows.TunnelService;

internal sealed partial class TunnelBrokerService : ServiceBase
{
    private sealed partial record BrokerRequest
    {
        public string? Transport { get; init; }
        public string? Configuration { get; init; }
        public string? ConfigurationRevision { get; init; }
        public string? ProfileRevision { get; init; }
        public string? ProxyMode { get; init; }
        /// <summary>
        /// Starts as an empty array, so code reading a request whose keywords were never set sees
        /// an empty list rather than null.
        /// </summary>
        public string[] LightweightKeywords { get; init; } = [];
        public string? ProfileId { get; init; }
    }

    /// <summary>
    /// Error and Health are both nullable, so a response can carry neither.
    /// </summary>
    private sealed record BrokerResponse(bool Success, string? Error, BrokerRuntimeHealth? Health);
    /// <summary>
    /// Only ConfigurationRevision may be null here; RoutingRevision and Profile are non-nullable.
    /// </summary>
    private sealed record MieruBrokerConfiguration(
        string? ConfigurationRevision,
        string RoutingRevision,
        DeviceMieruProfile Profile);

    /// <summary>
    /// Unlike the Mieru record, this has no routing revision, only a profile and an optional
    /// configuration revision.
    /// </summary>
    private sealed record RealityBrokerConfiguration(
        string? ConfigurationRevision,
        DeviceRealityProfile Profile);
    private sealed partial record BrokerRuntimeHealth(
        string State,
        string Transport,
        string ProxyMode,
        DateTimeOffset? SessionStartedAt,
        DateTimeOffset? LatestHandshakeAt,
        ulong ReceivedBytes,
        ulong SentBytes,
        bool Healthy,
        string? ConfigurationRevision,
        string? ProfileRevision,
        ulong MatchedQueries,
        ulong DirectQueries,
        ulong UnmappedDrops,
        int FakeMappings,
        int FlowMappings,
        int Aliases,
        int DirectDnsCache,
        int DirectDnsInFlight,
        long WorkingSetBytes,
        ulong MieruAccepted = 0,
        ulong MieruDialSuccess = 0,
        ulong MieruDialFailure = 0,
        ulong MieruProxyDecisions = 0,
        ulong MieruDirectDecisions = 0);
}
