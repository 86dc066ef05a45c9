/*
 * Holds two small checks. The first builds the loopback host:port string used as the system proxy
 * and rejects ports outside 1–65535. The second validates a Windows SID's text form.
 */
using System.Text.RegularExpressions;

namespace Ralvobex.Windows.Core;

public static class MieruProxyPolicy
{
    public static string SystemProxyServer(int port) => port is >= 1 and <= 65535
        ? $"127.0.0.1:{port}"
        : throw new InvalidOperationException("本地代理端口无效。");
}

public static class WindowsSidValidator
{
    /// <summary>
    /// NonBacktracking keeps matching time linear in the input length. The length guard before the
    /// match rejects anything over 184 characters outright.
    /// </summary>
    private static readonly Regex SidPattern = new("^S-1-[0-9]{1,13}(?:-[0-9]{1,10}){1,15}$", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    public static bool IsValid(string? sid) => sid is { Length: <= 184 } && SidPattern.IsMatch(sid);
}
