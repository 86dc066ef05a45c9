/*
 * Static checks for installer decisions: whether two directory paths overlap, whether the client
 * appears among given process names, and whether a file on disk carries exact expected version
 * strings. It also lists the process and service names that go with the client.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Ralvobex.Windows.Installer;

internal static class InstallerSafetyPolicy
{
    internal const string ClientProcessName = "岁月穿梭客户端";

    internal static readonly string[] OwnedProcessNames =
    [
        ClientProcessName,
        "RalvobexTunnelService",
        "Ralvobex.Windows.LightweightTunnel",
        "Ralvobex.Windows.MieruTunnel",
        "Ralvobex.Windows.RealityTunnel",
    ];

    internal static readonly string[] OwnedTunnelServiceNames =
    [
        "RalvobexTunnelBroker",
        "WireGuardTunnel$ralvobex-wg",
        "AmneziaWGTunnel$ralvobex-awg",
        "WireGuardTunnel$ralvobex",
    ];

    internal static bool PathsOverlap(string first, string second)
    {
        var normalizedFirst = Normalize(first);
        var normalizedSecond = Normalize(second);
        if (string.Equals(normalizedFirst, normalizedSecond, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Both paths are made absolute and stripped of trailing separators, then compared
        // case-insensitively. Appending a separator before the prefix test keeps C:\App from
        // matching C:\Application, while C:\App\bin still matches C:\App.
        return normalizedFirst.StartsWith(
                normalizedSecond + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase)
            || normalizedSecond.StartsWith(
                normalizedFirst + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase);
    }

    internal static bool HasRunningClient(IEnumerable<string> processNames)
    {
        // Compares only against ClientProcessName, not the other names in OwnedProcessNames; an
        // empty sequence gives false.
        return processNames.Any(name => string.Equals(name, ClientProcessName, StringComparison.OrdinalIgnoreCase));
    }

    internal static bool InstalledVersionMatches(
        string path,
        string expectedProductVersion,
        string expectedFileVersion)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        var version = FileVersionInfo.GetVersionInfo(path);
        // Both version strings must match exactly, including case; a missing file gives false
        // before any version is read.
        return string.Equals(version.ProductVersion, expectedProductVersion, StringComparison.Ordinal)
            && string.Equals(version.FileVersion, expectedFileVersion, StringComparison.Ordinal);
    }

    private static string Normalize(string path)
    {
        return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }
}
