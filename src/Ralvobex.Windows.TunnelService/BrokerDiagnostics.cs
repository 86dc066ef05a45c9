/*
 * Writes bounded one-line diagnostic events for the tunnel broker. Each public method names one
 * event and passes name/value pairs to Write. Write builds a line from a UTC ISO-8601 timestamp,
 * the event name and name=value fields, then truncates it. Under one lock it rolls the file over
 * to broker.log.1 once it exceeds 1 MiB and appends the line. Write failures from IO or access
 * errors are swallowed.
 */
using System.Globalization;
using System.Text;

namespace Ralvobex.Windows.TunnelService;

/// <summary>
/// Bounded lifecycle lines in %ProgramData%\Ralvobex\Logs\broker.log, the folder the client's
/// 诊断日志 button opens. Callers pass metadata only: never keys, credentials or configuration text.
/// </summary>
internal static class BrokerDiagnostics
{
    private const int MaximumLineLength = 1024;
    private const long MaximumFileBytes = 1024 * 1024;
    /// <summary>
    /// Serializes writers in this process, so a size check, rollover and append never interleave
    /// with another thread's.
    /// </summary>
    private static readonly object Gate = new();

    private static string LogPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ralvobex", "Logs", "broker.log");

    public static void ConnectStarted(string transport, string proxyMode, int keywordCount) =>
        Write("connect-started", ("transport", transport), ("proxyMode", proxyMode), ("keywords", keywordCount));

    /// <summary>
    /// Logs the connect-completed event with the elapsed time truncated to whole milliseconds.
    /// </summary>
    public static void ConnectStartedRuntime(string proxyMode, int keywordCount, TimeSpan elapsed) =>
        Write(
            "connect-completed",
            ("proxyMode", proxyMode),
            ("keywords", keywordCount),
            ("elapsedMs", (long)elapsed.TotalMilliseconds));

    public static void Disconnected() => Write("disconnected");

    /// <summary>
    /// Only InvalidOperationException messages are recorded. For other exception types only the
    /// type name appears, and the message field is written empty.
    /// </summary>
    public static void RequestFailed(string? operation, Exception exception) =>
        Write("request-failed", ("operation", operation ?? "unknown"), ("error", exception.GetType().Name),
            ("message", exception is InvalidOperationException ? exception.Message : null));

    public static void ConfigurationRejected(string transport, string reason) =>
        Write("configuration-rejected", ("transport", transport), ("reason", reason));

    /// <summary>
    /// Records profile metadata without secrets. The header protection key appears only as true or
    /// false. The four s values and four h values are each joined with slashes. The i values are
    /// logged only as their lengths, so an i1 of 40 characters with the rest null gives "40////".
    /// </summary>
    public static void AwgProfileSelected(
        string endpoint,
        string? profileId,
        string? profileRevision,
        string configurationRevision,
        string proxyMode,
        string? address,
        int mtu,
        bool hasHeaderProtectionKey,
        int jc,
        int jmin,
        int jmax,
        int s1,
        int s2,
        int s3,
        int s4,
        string? h1,
        string? h2,
        string? h3,
        string? h4,
        string? i1,
        string? i2,
        string? i3,
        string? i4,
        string? i5,
        string runtime,
        string runtimeVersion) =>
        Write(
            "awg-profile",
            ("endpoint", endpoint),
            ("profileId", profileId),
            ("profileRevision", profileRevision),
            ("configurationRevision", configurationRevision),
            ("proxyMode", proxyMode),
            ("address", address),
            ("mtu", mtu),
            ("headerProtectionKey", hasHeaderProtectionKey),
            ("jc", jc),
            ("jmin", jmin),
            ("jmax", jmax),
            ("s", $"{s1}/{s2}/{s3}/{s4}"),
            ("h", $"{h1}/{h2}/{h3}/{h4}"),
            ("iBytes", $"{i1?.Length}/{i2?.Length}/{i3?.Length}/{i4?.Length}/{i5?.Length}"),
            ("runtime", runtime),
            ("runtimeVersion", runtimeVersion));

    public static void ProxyStartupStage(string transport, string stage, string status, long elapsedMs) =>
        Write(
            "startup-stage",
            ("transport", transport),
            ("stage", stage),
            ("status", status),
            ("elapsedMs", elapsedMs));

    public static void ProxyProbeAttempt(string transport, int attempt, string result, long elapsedMs) =>
        Write(
            "probe-attempt",
            ("transport", transport),
            ("attempt", attempt),
            ("result", result),
            ("elapsedMs", elapsedMs));

    public static void ProxyProbeFailed(string transport, string category, int attempts, long elapsedMs) =>
        Write(
            "probe-failed",
            ("transport", transport),
            ("category", category),
            ("attempts", attempts),
            ("elapsedMs", elapsedMs));

    public static void TcpPacketPath(string transport, ulong readPackets, ulong writePackets) =>
        Write("first-packets", ("transport", transport), ("read", readPackets), ("write", writePackets));

    public static void LightweightDetail(string detail) => Write("lightweight", ("detail", detail));

    public static void HealthChanged(string state, string transport, string proxyMode, bool healthy) =>
        Write("health", ("state", state), ("transport", transport), ("proxyMode", proxyMode), ("healthy", healthy));

    public static void RuntimeStopped(string transport, ulong handedOffConnections, long handoffMicroseconds) =>
        Write(
            "runtime-stopped",
            ("transport", transport),
            ("connections", handedOffConnections),
            ("handoffUs", handoffMicroseconds));

    public static void BypassSkipped(string reason) => Write("endpoint-bypass-skipped", ("reason", reason));

    private static void Write(string eventName, params (string Name, object? Value)[] fields)
    {
        var line = new StringBuilder(DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture))
            .Append(' ')
            .Append(eventName);
        foreach ((string name, object? value) in fields)
        {
            line.Append(' ').Append(name).Append('=')
                .Append(Convert.ToString(value, CultureInfo.InvariantCulture)
                    ?.Select(character => char.IsControl(character) ? ' ' : character)
                    .ToArray());
        }
        // The cut counts UTF-16 characters and can end a line in the middle of a field.
        var text = line.Length > MaximumLineLength ? line.ToString(0, MaximumLineLength) : line.ToString();
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                // Size is checked before appending, so the log can pass 1 MiB by one line. The
                // move overwrites any older .1 file, so at most two files are kept.
                if (File.Exists(LogPath) && new FileInfo(LogPath).Length > MaximumFileBytes)
                {
                    File.Move(LogPath, LogPath + ".1", overwrite: true);
                }
                // Lines are written as UTF-8 without a byte order mark.
                File.AppendAllText(LogPath, text + Environment.NewLine, new UTF8Encoding(false));
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // 诊断日志写入失败不能影响隧道操作。
        }
    }
}
