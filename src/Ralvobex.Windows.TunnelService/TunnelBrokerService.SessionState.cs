/*
 * Declares the small immutable records that describe a tunnel session, its readiness reports and
 * endpoint bypasses, plus the mutable runtime object for a mieru tunnel. That object ties a child
 * process to two completion signals, a list of endpoint bypasses, settings filled in after start
 * and a set of traffic counters read under one lock.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace Ralvobex.Windows.TunnelService;

internal sealed partial class TunnelBrokerService : ServiceBase
{
    private sealed partial record AwgDiagnosticProfile;

    /// <summary>
    /// Pairs the specification a session was started with and the wall-clock moment it began.
    /// </summary>
    private sealed record ActiveTunnelSession(TunnelSpecification Specification, DateTimeOffset StartedAt);

    private sealed record ValidatedProxyMode(string Name, string[] Keywords);

    /// <summary>
    /// Shares its shape with ProxyReady, but as a separate record type an instance of one never
    /// compares equal to the other.
    /// </summary>
    private sealed record MieruReady(int ProxyPort, DateTimeOffset ProbeAt, string InterfaceName);

    private sealed record ProxyReady(int ProxyPort, DateTimeOffset ProbeAt, string InterfaceName);

    private sealed record EndpointBypass(string Address, int InterfaceIndex, bool Created);

    private sealed partial class MieruTunnelRuntime : ITcpTunnelRuntime
    {
        /// <summary>
        /// Shared lock object for the seven counters below, so each read sees a whole 64-bit value
        /// even on 32-bit processes.
        /// </summary>
        private readonly object gate = new();
        private ulong accepted;
        private ulong dialSuccess;
        private ulong dialFailure;
        private ulong uploadBytes;
        private ulong downloadBytes;
        private ulong proxyDecisions;
        private ulong directDecisions;

        /// <summary>
        /// Asynchronous continuations keep code awaiting readiness from running inline on the
        /// thread that completes this source.
        /// </summary>
        public TaskCompletionSource<MieruReady> Ready { get; } = new(
            TaskCreationOptions.RunContinuationsAsynchronously);

        public TaskCompletionSource<bool> Stopped { get; } = new(
            TaskCreationOptions.RunContinuationsAsynchronously);

        public List<EndpointBypass> EndpointBypasses { get; } = [];

        public MieruTunnelRuntime(Process process)
        {
            Process = process;
            // Stopwatch ticks are monotonic and measured in Stopwatch.Frequency units, so elapsed
            // time is (now - StartedTimestamp) / Frequency seconds.
            StartedTimestamp = Stopwatch.GetTimestamp();
        }

        public Process Process { get; }

        public Task? OutputReaderTask { get; set; }

        public long StartedTimestamp { get; }

        public int ProxyPort { get; set; }

        public DateTimeOffset? ProbeAt { get; set; }

        public string? InterfaceName { get; set; }

        public string? DnsAddress { get; set; }

        /// <summary>
        /// Unlike the counters below, this and HandoffMicroseconds are plain auto-properties
        /// outside the lock.
        /// </summary>
        public ulong HandedOffConnections { get; private set; }

        public long HandoffMicroseconds { get; private set; }

        public ulong Accepted { get { lock (gate) { return accepted; } } }

        public ulong DialSuccess { get { lock (gate) { return dialSuccess; } } }

        public ulong DialFailure { get { lock (gate) { return dialFailure; } } }

        public ulong UploadBytes { get { lock (gate) { return uploadBytes; } } }

        public ulong DownloadBytes { get { lock (gate) { return downloadBytes; } } }

        public ulong ProxyDecisions { get { lock (gate) { return proxyDecisions; } } }

        public ulong DirectDecisions { get { lock (gate) { return directDecisions; } } }
    }
}
