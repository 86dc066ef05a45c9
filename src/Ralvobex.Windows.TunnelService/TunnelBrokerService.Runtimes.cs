/*
 * Turns pipe-delimited status lines from child tunnel processes into runtime state held by three
 * runtime classes. Each Observe call checks a line's leading tag and field count, then does one of
 * three things: completes a TaskCompletionSource, replaces counters under a per-instance lock, or
 * forwards values to BrokerDiagnostics. Ready and Stopped are completed with TrySet calls, so the
 * first READY or ERROR decides the Ready task and later lines cannot change it. Lines that match
 * no known shape are dropped without any signal, and each STATS or HEALTH line overwrites the
 * stored values instead of adding to them.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Ralvobex.Windows.TunnelService;

internal sealed partial class TunnelBrokerService : ServiceBase
{
    private sealed partial class MieruTunnelRuntime : ITcpTunnelRuntime
    {
        /// <summary>
        /// The Mieru runtime reads the same READY, STATS, STOPPED, TRACE and ERROR lines as
        /// ProxyTunnelRuntime, but with a fixed "mieru-3" diagnostics label and fixed message
        /// texts.
        /// </summary>
        public void Observe(string line)
        {
            var fields = line.Split('|');
            // NumberStyles.None rejects signs and whitespace in the port, so "READY|+80|…" is
            // ignored. The readyAt timestamp allows a sign, and a value outside DateTimeOffset's
            // range makes FromUnixTimeMilliseconds throw out of Observe.
            if ((fields.Length == 3 || fields.Length == 4)
                && fields[0] == "READY"
                && int.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out var port)
                && long.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var readyAt)
                && port is >= 1 and <= 65535)
            {
                // An optional fourth field carries the run mode. If it is empty, longer than 128
                // characters or contains control characters, the whole line is dropped and Ready
                // stays pending.
                if (fields.Length == 4 && (fields[3].Length is <= 0 or > 128 || fields[3].Any(char.IsControl))) { return; }
                // A three-field line reports the mode as "-". If ERROR has already faulted Ready,
                // this TrySetResult does nothing.
                Ready.TrySetResult(new(port, DateTimeOffset.FromUnixTimeMilliseconds(readyAt),
                    fields.Length == 4 ? fields[3] : "-"));
            }
            else if ((fields.Length == 9 || fields.Length == 11)
                     && fields[0] == "STATS"
                     && ulong.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out var a)
                     && ulong.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out var s)
                     && ulong.TryParse(fields[3], NumberStyles.None, CultureInfo.InvariantCulture, out var f)
                     && ulong.TryParse(fields[4], NumberStyles.None, CultureInfo.InvariantCulture, out var u)
                     && ulong.TryParse(fields[5], NumberStyles.None, CultureInfo.InvariantCulture, out var d)
                     && long.TryParse(fields[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out var observedAt)
                     && ulong.TryParse(fields[7], NumberStyles.None, CultureInfo.InvariantCulture, out var proxyCount)
                     && ulong.TryParse(fields[8], NumberStyles.None, CultureInfo.InvariantCulture, out var directCount))
            {
                // Each field is replaced with the reported value under gate, so a reader holding
                // the same lock never sees a half-applied line.
                lock (gate)
                {
                    accepted = a; dialSuccess = s; dialFailure = f; uploadBytes = u;
                    downloadBytes = d; proxyDecisions = proxyCount; directDecisions = directCount;
                    // Field 6 is a Unix millisecond time, stored as the moment these counters were
                    // observed.
                    ProbeAt = DateTimeOffset.FromUnixTimeMilliseconds(observedAt);
                }
            }
            else if (fields.Length == 3 && fields[0] == "STOPPED" && ulong.TryParse(fields[1],
                         NumberStyles.None, CultureInfo.InvariantCulture, out var stoppedCount)
                     && long.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture,
                         out var handoffMicros))
            {
                // The handoff values are stored before Stopped completes, so code awaiting Stopped
                // reads the final counts.
                HandedOffConnections = stoppedCount;
                HandoffMicroseconds = Math.Max(0, handoffMicros);
                Stopped.TrySetResult(true);
            }
            else if (fields.Length == 5 && fields[0] == "TRACE" && fields[1] == "stage"
                     && long.TryParse(fields[4], NumberStyles.None, CultureInfo.InvariantCulture,
                         out var stageElapsedMs))
            {
                // The stage name and status text go to diagnostics unchanged. The elapsed value
                // must be plain non-negative digits, or the line is ignored.
                BrokerDiagnostics.ProxyStartupStage("mieru-3", fields[2], fields[3], stageElapsedMs);
            }
            else if (fields.Length == 5 && fields[0] == "TRACE" && fields[1] == "probe"
                     && int.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture,
                         out var attempt)
                     && long.TryParse(fields[4], NumberStyles.None, CultureInfo.InvariantCulture,
                         out var probeElapsedMs))
            {
                // A probe trace needs a non-negative attempt number in field 2 and an elapsed time
                // in field 4, and field 3 is passed through as-is.
                BrokerDiagnostics.ProxyProbeAttempt("mieru-3", attempt, fields[3], probeElapsedMs);
            }
            else if (fields.Length >= 2 && fields[0] == "ERROR")
            {
                // Any line with at least two fields that starts with ERROR is handled here.
                // Category, attempts and elapsed time are read only from the five-field form;
                // anything else becomes "unknown", 0 and 0. The "network" category passes this
                // filter but gets the generic M03 message below.
                var category = fields.Length == 5
                    && fields[2] is "timeout" or "dns" or "refused"
                        or "auth-or-protocol" or "network"
                        ? fields[2] : "unknown";
                // NumberStyles.None already excludes negatives, so in practice the clamp only caps
                // the value, for example 35 attempts become 20.
                var attempts = fields.Length == 5
                    && int.TryParse(fields[3], NumberStyles.None,
                        CultureInfo.InvariantCulture, out var rawAttempts)
                        ? Math.Clamp(rawAttempts, 0, 20) : 0;
                // The elapsed time is capped at 120000 ms, so a reported 500000 is logged as
                // 120000.
                var elapsedMs = fields.Length == 5
                    && long.TryParse(fields[4], NumberStyles.None, CultureInfo.InvariantCulture,
                        out var rawElapsed)
                        ? Math.Clamp(rawElapsed, 0L, 120_000L) : 0L;
                // Only dial_probe errors produce a probe-failure diagnostic, while every ERROR
                // line tries to fault Ready.
                if (fields[1] == "dial_probe")
                {
                    BrokerDiagnostics.ProxyProbeFailed("mieru-3", category, attempts, elapsedMs);
                }
                // Example: "ERROR|dial_probe|dns|3|4500" faults Ready with the M04 message. Any
                // unlisted stage maps to M00.
                Ready.TrySetException(new InvalidOperationException(fields[1] switch
                {
                    "startup_configuration" => "Mieru 启动数据校验失败（M01）。",
                    "runtime_start" => "Mieru 3.35.0 运行时启动失败（M02）。",
                    "dial_probe" => category switch
                    {
                        "timeout" => "Mieru TCP 连接服务器超时（M03）。",
                        "dns" => "Mieru TCP 无法解析服务器地址（M04）。",
                        "refused" => "Mieru TCP 服务器拒绝连接（M05）。",
                        "auth-or-protocol" => "Mieru TCP 凭据或协议握手未通过（M06）。",
                        _ => "Mieru TCP 真实连接探测失败（M03）。"
                    },
                    _ => "Mieru 运行时初始化失败（M00）。"
                }));
            }
        }
    }

    /// <summary>
    /// A general TCP tunnel runtime that takes its transport label, display name and error-code
    /// prefix as parameters. It also tracks TUN packet counters and logs the first packet path
    /// once.
    /// </summary>
    private sealed class ProxyTunnelRuntime : ITcpTunnelRuntime
    {
        /// <summary>
        /// RunContinuationsAsynchronously stops awaiting code from running inline on the thread
        /// that calls Observe, so the output reader is not held up.
        /// </summary>
        public TaskCompletionSource<ProxyReady> Ready { get; } = new(
            TaskCreationOptions.RunContinuationsAsynchronously);

        public TaskCompletionSource<bool> Stopped { get; } = new(
            TaskCreationOptions.RunContinuationsAsynchronously);

        public List<EndpointBypass> EndpointBypasses { get; } = [];
        /// <summary>
        /// These counters are read and written only under gate.
        /// </summary>
        private ulong accepted, dialSuccess, dialFailure, uploadBytes, downloadBytes;
        private ulong proxyDecisions, directDecisions, tunReadPackets, tunWritePackets;
        /// <summary>
        /// Guarded by gate, this flag makes sure TcpPacketPath is logged at most once per runtime.
        /// </summary>
        private bool firstPacketLogged;
        private readonly object gate = new();

        /// <summary>
        /// StartedTimestamp is taken in Stopwatch ticks, so it measures elapsed time rather than
        /// wall-clock time.
        /// </summary>
        public ProxyTunnelRuntime(Process process, string transport, string transportDisplayName,
                                  string errorPrefix)
        {
            Process = process; Transport = transport;
            TransportDisplayName = transportDisplayName; ErrorPrefix = errorPrefix;
            StartedTimestamp = Stopwatch.GetTimestamp();
        }

        public Process Process { get; }
        public string Transport { get; }
        public string TransportDisplayName { get; }
        public string ErrorPrefix { get; }
        public Task? OutputReaderTask { get; set; }
        public long StartedTimestamp { get; }
        /// <summary>
        /// Observe never assigns ProxyPort; the port from READY only reaches callers through the
        /// Ready result.
        /// </summary>
        public int ProxyPort { get; set; }
        public DateTimeOffset? ProbeAt { get; set; }
        public string? InterfaceName { get; set; }
        public string? DnsAddress { get; set; }
        /// <summary>
        /// Only a STOPPED line sets the handoff values.
        /// </summary>
        public ulong HandedOffConnections { get; private set; }
        public long HandoffMicroseconds { get; private set; }
        /// <summary>
        /// Each getter takes the lock on its own, so reading several counters one after another can
        /// mix values from two different STATS lines.
        /// </summary>
        public ulong Accepted { get { lock (gate) return accepted; } }
        public ulong DialSuccess { get { lock (gate) return dialSuccess; } }
        public ulong DialFailure { get { lock (gate) return dialFailure; } }
        public ulong UploadBytes { get { lock (gate) return uploadBytes; } }
        public ulong DownloadBytes { get { lock (gate) return downloadBytes; } }
        public ulong ProxyDecisions { get { lock (gate) return proxyDecisions; } }
        public ulong DirectDecisions { get { lock (gate) return directDecisions; } }
        public ulong TunReadPackets { get { lock (gate) return tunReadPackets; } }
        public ulong TunWritePackets { get { lock (gate) return tunWritePackets; } }

        /// <summary>
        /// Same line protocol as the Mieru runtime. The differences are that this one uses the
        /// packet fields of 11-field STATS lines and labels diagnostics with Transport.
        /// </summary>
        public void Observe(string line)
        {
            var fields = line.Split('|');
            if ((fields.Length == 3 || fields.Length == 4)
                && fields[0] == "READY"
                && int.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture,
                    out var port)
                && long.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out var readyAt)
                && port is >= 1 and <= 65535)
            {
                // 端口文件可附带运行模式字段；旧三字段格式保持兼容。
                if (fields.Length == 4 && (fields[3].Length is <= 0 or > 128 ||
                    fields[3].Any(char.IsControl))) { return; }
                // Port and mode are validated exactly as in the Mieru path, and the first
                // completion wins.
                Ready.TrySetResult(new(port, DateTimeOffset.FromUnixTimeMilliseconds(readyAt),
                    fields.Length == 4 ? fields[3] : "-"));
            }
            else if ((fields.Length == 9 || fields.Length == 11)
                     && fields[0] == "STATS"
                     && ulong.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out var a)
                     && ulong.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out var s)
                     && ulong.TryParse(fields[3], NumberStyles.None, CultureInfo.InvariantCulture, out var f)
                     && ulong.TryParse(fields[4], NumberStyles.None, CultureInfo.InvariantCulture, out var u)
                     && ulong.TryParse(fields[5], NumberStyles.None, CultureInfo.InvariantCulture, out var d)
                     && long.TryParse(fields[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out var observedAt)
                     && ulong.TryParse(fields[7], NumberStyles.None, CultureInfo.InvariantCulture, out var proxyCount)
                     && ulong.TryParse(fields[8], NumberStyles.None, CultureInfo.InvariantCulture, out var directCount))
            {
                // A nine-field STATS line leaves both packet counters at zero.
                ulong readPackets = 0, writePackets = 0;
                // In an 11-field line, unparseable packet counts drop the whole line before the
                // lock, so none of the counters change.
                if (fields.Length == 11 &&
                    (!ulong.TryParse(fields[9], NumberStyles.None, CultureInfo.InvariantCulture,
                        out readPackets) ||
                     !ulong.TryParse(fields[10], NumberStyles.None, CultureInfo.InvariantCulture,
                        out writePackets)))
                {
                    return;
                }
                // The decision to log is made inside the lock, but the diagnostic call runs after
                // the lock is released.
                bool emitFirstPacket = false;
                lock (gate)
                {
                    // 九字段统计不包含驱动 PPS。
                    accepted = a; dialSuccess = s; dialFailure = f; uploadBytes = u;
                    downloadBytes = d; proxyDecisions = proxyCount; directDecisions = directCount;
                    tunReadPackets = readPackets; tunWritePackets = writePackets;
                    // The first STATS line with a nonzero read or write count triggers the log.
                    // Nine-field lines can never trigger it because their counts are zero.
                    if (!firstPacketLogged && (readPackets > 0 || writePackets > 0))
                    {
                        firstPacketLogged = true;
                        emitFirstPacket = true;
                    }
                    ProbeAt = DateTimeOffset.FromUnixTimeMilliseconds(observedAt);
                }
                if (emitFirstPacket)
                {
                    // This logs the packet counts from the same line that set the flag.
                    BrokerDiagnostics.TcpPacketPath(Transport, readPackets, writePackets);
                }
            }
            else if (fields.Length == 5 && fields[0] == "TRACE" && fields[1] == "stage"
                     && long.TryParse(fields[4], NumberStyles.None, CultureInfo.InvariantCulture,
                         out var stageElapsedMs))
            {
                // Stage traces carry this runtime's Transport label instead of a fixed name.
                BrokerDiagnostics.ProxyStartupStage(Transport, fields[2], fields[3], stageElapsedMs);
            }
            else if (fields.Length == 5 && fields[0] == "TRACE" && fields[1] == "probe"
                     && int.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture,
                         out var attempt)
                     && long.TryParse(fields[4], NumberStyles.None, CultureInfo.InvariantCulture,
                         out var probeElapsedMs))
            {
                BrokerDiagnostics.ProxyProbeAttempt(Transport, attempt, fields[3], probeElapsedMs);
            }
            else if (fields.Length == 3 && fields[0] == "STOPPED" && ulong.TryParse(fields[1],
                         NumberStyles.None, CultureInfo.InvariantCulture, out var stoppedCount)
                     && long.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture,
                         out var handoffMicros))
            {
                // As in the Mieru path, the values are stored before Stopped completes.
                HandedOffConnections = stoppedCount;
                HandoffMicroseconds = Math.Max(0, handoffMicros);
                Stopped.TrySetResult(true);
            }
            else if (fields.Length >= 2 && fields[0] == "ERROR")
            {
                // Category, attempts and elapsed time follow the same whitelist and clamps as the
                // Mieru path.
                var category = fields.Length == 5
                    && fields[2] is "timeout" or "dns" or "refused"
                        or "auth-or-protocol" or "network"
                        ? fields[2] : "unknown";
                var attempts = fields.Length == 5
                    && int.TryParse(fields[3], NumberStyles.None, CultureInfo.InvariantCulture,
                        out var rawAttempts)
                        ? Math.Clamp(rawAttempts, 0, 20) : 0;
                var elapsedMs = fields.Length == 5
                    && long.TryParse(fields[4], NumberStyles.None, CultureInfo.InvariantCulture,
                        out var rawElapsed)
                        ? Math.Clamp(rawElapsed, 0L, 120_000L) : 0L;
                // Only dial_probe errors are logged as probe failures under Transport.
                if (fields[1] == "dial_probe")
                {
                    BrokerDiagnostics.ProxyProbeFailed(Transport, category, attempts, elapsedMs);
                }
                // The message codes are built from ErrorPrefix. For example, with prefix "P",
                // "ERROR|dial_probe|refused|2|800" yields code P05, and "network" or an unknown
                // category yields P03.
                Ready.TrySetException(new InvalidOperationException(fields[1] switch
                {
                    "startup_configuration" => $"{TransportDisplayName} 启动数据校验失败（{ErrorPrefix}01）。",
                    "runtime_start" => $"{TransportDisplayName} 运行时启动失败（{ErrorPrefix}02）。",
                    "dial_probe" => category switch
                    {
                        "timeout" => $"{TransportDisplayName} 连接服务器超时（{ErrorPrefix}03）。",
                        "dns" => $"{TransportDisplayName} 无法解析服务器地址（{ErrorPrefix}04）。",
                        "refused" => $"{TransportDisplayName} 服务器拒绝连接（{ErrorPrefix}05）。",
                        "auth-or-protocol" =>
                            $"{TransportDisplayName} 凭据或协议握手未通过（{ErrorPrefix}06）。",
                        _ => $"{TransportDisplayName} 真实连接探测失败（{ErrorPrefix}03）。"
                    },
                    _ => $"{TransportDisplayName} 运行时初始化失败（{ErrorPrefix}00）。"
                }));
            }
        }
    }

    private sealed partial record LightweightRuntimeHealth(
        DateTimeOffset? LatestHandshakeAt,
        ulong ReceivedBytes,
        ulong SentBytes,
        ulong MatchedQueries,
        ulong DirectQueries,
        ulong UnmappedDrops,
        int FakeMappings,
        int FlowMappings,
        int Aliases,
        int DirectDnsCache,
        int DirectDnsInFlight,
        long WorkingSetBytes);

    /// <summary>
    /// Runtime for the lightweight tunnel process, which has its own protocol: READY names the
    /// interface, ERROR maps to a diagnostic code, and HEALTH, MAPPING and DIAGNOSTIC lines carry
    /// health data, cache entries and free-form details.
    /// </summary>
    private sealed class LightweightTunnelRuntime(Process process, string proxyMode, int keywordCount)
    {
        /// <summary>
        /// Stays null until a HEALTH line reports a handshake time within range.
        /// </summary>
        private DateTimeOffset? latestHandshakeAt;
        private ulong receivedBytes, sentBytes, matchedQueries, directQueries, unmappedDrops;
        /// <summary>
        /// These gauges stay at zero unless a 12-field HEALTH line arrives.
        /// </summary>
        private int fakeMappings, flowMappings, aliases, directDnsCache, directDnsInFlight;
        private readonly object gate = new();

        public Process Process { get; } = process;
        public string ProxyMode { get; } = proxyMode;
        public int KeywordCount { get; } = keywordCount;
        public long StartedTimestamp { get; } = Stopwatch.GetTimestamp();
        /// <summary>
        /// The result is the interface name taken from the READY line.
        /// </summary>
        public TaskCompletionSource<string> Ready { get; } = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        public Task? OutputReaderTask { get; set; }
        public string? InterfaceName { get; private set; }
        public string? DnsAddress { get; set; }

        /// <summary>
        /// MAPPING and DIAGNOSTIC are matched by prefix before any split, so their payloads can
        /// contain extra '|' characters without reaching the other branches.
        /// </summary>
        public void Observe(string line)
        {
            // The name field holds hex-encoded UTF-8 and is limited to 506 hex characters, which
            // is at most 253 bytes.
            if (line.StartsWith("MAPPING|", StringComparison.Ordinal))
            {
                var mappingFields = line.Split('|');
                if (mappingFields.Length == 4 && mappingFields[1].Length is > 0 and <= 506)
                {
                    try
                    {
                        // Odd-length or non-hex input throws FormatException, which is ignored.
                        // Invalid UTF-8 bytes are decoded with replacement characters instead of
                        // throwing.
                        LightweightMappingCache.Remember(
                            Encoding.UTF8.GetString(Convert.FromHexString(mappingFields[1])),
                            mappingFields[2], mappingFields[3]);
                    }
                    catch (FormatException) { }
                }
                // This returns whether or not the mapping was valid, so a MAPPING line is never
                // parsed as another kind.
                return;
            }
            if (line.StartsWith("DIAGNOSTIC|", StringComparison.Ordinal))
            {
                // Everything after the prefix is forwarded as-is, including any further '|'
                // characters.
                BrokerDiagnostics.LightweightDetail(line["DIAGNOSTIC|".Length..]);
                return;
            }

            var fields = line.Split('|');
            // READY must have exactly two fields, with a name of 1 to 128 characters and no
            // control characters.
            if (fields.Length == 2 && fields[0] == "READY"
                && fields[1].Length is > 0 and <= 128
                && !fields[1].Any(char.IsControl))
            {
                InterfaceName = fields[1];
                // InterfaceName is set even if Ready was already completed or faulted, but only
                // the first TrySetResult takes effect.
                Ready.TrySetResult(fields[1]);
                return;
            }
            // Only two-field ERROR lines count. Longer ones fall through to the HEALTH check and
            // are ignored.
            if (fields.Length == 2 && fields[0] == "ERROR")
            {
                // Both switches use the same keys, so each stage gets a matching code and message,
                // and an unknown stage gets L00 for both.
                Ready.TrySetException(new TunnelDiagnosticException(fields[1] switch
                {
                    "startup_configuration" => "L01",
                    "tunnel_configuration" => "L02",
                    "domain_policy" => "L03",
                    "wintun" => "L04",
                    "device_configuration" => "L05",
                    _ => "L00"
                }, fields[1] switch
                {
                    "startup_configuration" => "轻量代理启动数据校验失败（L01）。",
                    "tunnel_configuration" => "轻量代理隧道配置校验失败（L02）。",
                    "domain_policy" => "轻量代理白名单策略初始化失败（L03）。",
                    "wintun" => "Wintun 网络接口初始化失败（L04）。",
                    "device_configuration" => "轻量代理协议配置初始化失败（L05）。",
                    _ => "轻量代理运行时初始化失败（L00）。"
                }));
                return;
            }
            // Accepted lengths are 6, 7 or 12, because "and" binds tighter than "or". Every
            // optional field is validated before any state changes, so the later Parse calls
            // cannot throw. A 12-field line must also include the field-6 unmapped count.
            if ((fields.Length is >= 6 and <= 7 or 12)
                && fields[0] == "HEALTH"
                && long.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out var handshake)
                && ulong.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out var received)
                && ulong.TryParse(fields[3], NumberStyles.None, CultureInfo.InvariantCulture, out var sent)
                && ulong.TryParse(fields[4], NumberStyles.None, CultureInfo.InvariantCulture, out var matched)
                && ulong.TryParse(fields[5], NumberStyles.None, CultureInfo.InvariantCulture, out var direct)
                && (fields.Length < 7
                    || ulong.TryParse(fields[6], NumberStyles.None, CultureInfo.InvariantCulture, out _))
                && (fields.Length != 12
                    || (int.TryParse(fields[7], NumberStyles.None, CultureInfo.InvariantCulture, out _)
                        && int.TryParse(fields[8], NumberStyles.None, CultureInfo.InvariantCulture, out _)
                        && int.TryParse(fields[9], NumberStyles.None, CultureInfo.InvariantCulture, out _)
                        && int.TryParse(fields[10], NumberStyles.None, CultureInfo.InvariantCulture, out _)
                        && int.TryParse(fields[11], NumberStyles.None, CultureInfo.InvariantCulture, out _))))
            {
                // A six-field line sets the unmapped drop count to zero.
                var unmapped = fields.Length >= 7
                    ? ulong.Parse(fields[6], NumberStyles.None, CultureInfo.InvariantCulture)
                    : 0UL;
                lock (gate)
                {
                    // A value of 0 means no handshake. 253402300799 is the largest Unix second
                    // count FromUnixTimeSeconds accepts, so any larger value also becomes null.
                    latestHandshakeAt = handshake is > 0 and <= 253402300799
                        ? DateTimeOffset.FromUnixTimeSeconds(handshake)
                        : null;
                    receivedBytes = received;
                    sentBytes = sent;
                    matchedQueries = matched;
                    directQueries = direct;
                    unmappedDrops = unmapped;
                    // A 6- or 7-field line resets the five gauges to zero instead of keeping the
                    // previous values.
                    fakeMappings = fields.Length == 12
                        ? int.Parse(fields[7], NumberStyles.None, CultureInfo.InvariantCulture) : 0;
                    flowMappings = fields.Length == 12
                        ? int.Parse(fields[8], NumberStyles.None, CultureInfo.InvariantCulture) : 0;
                    aliases = fields.Length == 12
                        ? int.Parse(fields[9], NumberStyles.None, CultureInfo.InvariantCulture) : 0;
                    directDnsCache = fields.Length == 12
                        ? int.Parse(fields[10], NumberStyles.None, CultureInfo.InvariantCulture) : 0;
                    directDnsInFlight = fields.Length == 12
                        ? int.Parse(fields[11], NumberStyles.None, CultureInfo.InvariantCulture) : 0;
                }
            }
        }

        /// <summary>
        /// A single lock covers every field, so the returned record is one consistent snapshot. The
        /// working-set read also happens while the lock is held.
        /// </summary>
        public LightweightRuntimeHealth Health()
        {
            lock (gate)
            {
                return new LightweightRuntimeHealth(
                    latestHandshakeAt, receivedBytes, sentBytes, matchedQueries, directQueries,
                    unmappedDrops, fakeMappings, flowMappings, aliases,
                    directDnsCache, directDnsInFlight, SafeWorkingSet());
            }
        }

        /// <summary>
        /// Refresh drops the cached process data so the working set is current. If reading the
        /// process throws InvalidOperationException, for example after it has exited, 0 is returned
        /// instead.
        /// </summary>
        private long SafeWorkingSet()
        {
            try
            {
                Process.Refresh();
                return Math.Max(0, Process.WorkingSet64);
            }
            catch (InvalidOperationException)
            {
                return 0;
            }
        }
    }
}
