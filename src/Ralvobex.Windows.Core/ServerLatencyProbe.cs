/*
 * Times TCP connects to a node's host and port and returns the fastest successful attempt in
 * milliseconds. It returns null when the endpoint does not parse or every attempt fails.
 */
using System.Diagnostics;
using System.Net.Sockets;

namespace Ralvobex.Windows.Core;

/// <summary>Measures a node's latency as the time of a TCP connect to its probe endpoint.</summary>
public sealed class ServerLatencyProbe
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3);

    public async Task<int?> MeasureAsync(string endpoint, TunnelTransport transport, int attempts = 1)
    {
        if (!TunnelConfiguration.TryParseEndpoint(endpoint, out var host, out var port))
        {
            return null;
        }
        int? best = null;
        // A count of zero or less still makes one attempt.
        for (var attempt = 0; attempt < Math.Max(1, attempts); attempt++)
        {
            using var client = new TcpClient();
            using var cancellation = new CancellationTokenSource(Timeout);
            var started = Stopwatch.GetTimestamp();
            try
            {
                await client.ConnectAsync(host, port, cancellation.Token);
            }
            catch (Exception exception) when (exception is SocketException or OperationCanceledException)
            {
                // A refused connect or one cancelled after 3 seconds is skipped rather than
                // counted, so only successful connects affect the result.
                continue;
            }
            // Clamped to at least 1 ms so a sub-millisecond connect is not reported as 0. For
            // example, attempts of 12 ms and 8 ms return 8.
            var elapsed = (int)Math.Max(1, Stopwatch.GetElapsedTime(started).TotalMilliseconds);
            best = Math.Min(best ?? elapsed, elapsed);
        }
        return best;
    }
}
