/*
 * Declares two private sealed positional records nested in the partial service class: one holds a
 * tunnel's settings as a whole and embeds the other, which holds a profile's diagnostic values.
 */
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
    /// <summary>
    /// Record equality compares every member by value, but LightweightKeywords is an array compared
    /// by reference, so two specifications with equal keywords in separate arrays are unequal.
    /// </summary>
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
        string Address,
        string DnsAddress,
        int Mtu);

    private sealed partial record AwgDiagnosticProfile(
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
