using System;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;
using Microsoft.Win32;

namespace Ralvobex.Windows.TunnelService;

internal sealed partial class TunnelBrokerService : ServiceBase
{
    private sealed record BrokerRuntimeHealth(
        string State,
        string Transport,
        string ProxyMode,
        DateTimeOffset? SessionStartedAt,
        DateTimeOffset? LatestHandshakeAt,
        ulong ReceivedBytes,
        ulong SentBytes,
        bool Healthy,
        string ConfigurationRevision,
        string ProfileRevision,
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
        ulong MieruDirectDecisions = 0)
    {
    }

    private sealed record TunnelSpecification(
        string Transport,
        string TunnelName,
        string ServiceName,
        string Endpoint,
        string ConfigurationRevision,
        string ProfileRevision,
        string ProfileId,
        AwgDiagnosticProfile AwgDiagnostics,
        string ProxyMode,
        string[] LightweightKeywords,
        string InterfaceAddress,
        string DnsAddress,
        int Mtu);

    private sealed record AwgDiagnosticProfile(
        string ProfileId,
        string Address,
        bool HasHeaderProtectionKey,
        int Jc,
        int Jmin,
        int Jmax,
        int S1,
        int S2,
        int S3,
        int S4,
        string H1,
        string H2,
        string H3,
        string H4,
        string I1,
        string I2,
        string I3,
        string I4,
        string I5);
}
