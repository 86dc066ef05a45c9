/*
 * Switches one Windows user's system proxy to a local port and later puts it back. The target user
 * is identified by a SID read from a shared broker directory. Apply opens that user's hive under
 * HKEY_USERS and, the first time only, saves the four proxy values to a JSON backup. It then
 * writes the new proxy settings and broadcasts a settings-change message. VerifyApplied reads the
 * values back and reports each check separately. Restore writes the backup into the SID recorded
 * in it and then deletes the file, so the file's presence marks a change that has not yet been
 * undone.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Ralvobex.Windows.Core;

namespace Ralvobex.Windows.TunnelService;

internal static class MieruWindowsProxyController
{
    /// <summary>
    /// Path relative to each user's hive; it is also sent as the text of the change broadcast.
    /// </summary>
    private const string InternetSettingsPath = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    /// <summary>
    /// Apply writes this exact string and VerifyApplied compares against it, so both always agree
    /// on the bypass list.
    /// </summary>
    private const string ProxyOverrideValue = "api.shuttle-service.example;localhost;127.*;<local>";
    private const uint WmSettingChange = 0x001A;
    /// <summary>
    /// Well-known Win32 handle value that sends a message to every top-level window.
    /// </summary>
    private static readonly nint HwndBroadcast = new(0xffff);
    /// <summary>
    /// Web defaults use camelCase, case-insensitive property names for both writing and reading the
    /// backup.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint SendMessageTimeout(nint window, uint message, nint wParam, string lParam, uint flags, uint timeout, out nint result);

    private static string BrokerDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ralvobex", "Broker");
    /// <summary>
    /// Holds the pre-change values together with the SID they came from.
    /// </summary>
    private static string BackupPath => Path.Combine(BrokerDirectory, "windows-proxy-backup.json");

    /// <summary>
    /// Trimming removes surrounding whitespace such as a trailing newline. A missing file surfaces
    /// as the read's IO exception, and a malformed SID throws InvalidOperationException.
    /// </summary>
    public static string AuthorizedSid()
    {
        var sid = File.ReadAllText(Path.Combine(BrokerDirectory, "authorized.sid"), Encoding.ASCII).Trim();
        if (!WindowsSidValidator.IsValid(sid)) {
            throw new InvalidOperationException("Windows 代理用户标识无效。");
        }

        return sid;
    }

    public static void RestoreStaleIfPresent()
    {
        if (!File.Exists(BackupPath)) {
            return;
        }

        Restore();
    }

    public static void Apply(int proxyPort)
    {
        var sid = AuthorizedSid();
        // HKEY_USERS only contains the hive while that user's profile is loaded; otherwise Apply
        // throws before changing anything.
        using var hive = Registry.Users.OpenSubKey(sid, writable: true)
            ?? throw new InvalidOperationException("Windows 用户配置尚未加载。");
        using var settings = hive.CreateSubKey(InternetSettingsPath, writable: true)
            ?? throw new InvalidOperationException("无法打开 Windows 系统代理设置。");
        // A snapshot is taken only when no backup exists, so a second Apply keeps the original
        // values instead of capturing the proxy settings this method wrote.
        if (!File.Exists(BackupPath)) {
            Directory.CreateDirectory(BrokerDirectory);
            var snapshot = ProxySnapshot.Read(sid, settings);
            File.WriteAllText(BackupPath, JsonSerializer.Serialize(snapshot, JsonOptions), new UTF8Encoding(false));
        }

        settings.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
        settings.SetValue("ProxyServer", MieruProxyPolicy.SystemProxyServer(proxyPort), RegistryValueKind.String);
        settings.SetValue("ProxyOverride", ProxyOverrideValue, RegistryValueKind.String);
        // Removing any auto-config script is what VerifyApplied's AutoConfigDisabled flag checks
        // for.
        settings.DeleteValue("AutoConfigURL", throwOnMissingValue: false);
        settings.Flush();
        // The key is flushed before the broadcast so programs reacting to it read the new values.
        NotifyChanged();
    }

    /// <summary>
    /// A missing hive and a missing Internet Settings key both return the all-false
    /// UserHiveMissing. For example, a ProxyEnable stored as the string "1" gives ProxyEnabled
    /// false, because only an int equal to 1 counts.
    /// </summary>
    public static AppliedProxyState VerifyApplied(int proxyPort)
    {
        var sid = AuthorizedSid();
        using var hive = Registry.Users.OpenSubKey(sid, writable: false);
        if (hive is null) {
            return AppliedProxyState.UserHiveMissing;
        }

        using var settings = hive.OpenSubKey(InternetSettingsPath, writable: false);
        if (settings is null) {
            return AppliedProxyState.UserHiveMissing;
        }

        var enable = settings.GetValue("ProxyEnable", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        var server = settings.GetValue("ProxyServer", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
        var overrides = settings.GetValue("ProxyOverride", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
        // AutoConfigURL counts as disabled when it is absent, empty or whitespace.
        var autoConfig = settings.GetValue("AutoConfigURL", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
        var expectedServer = MieruProxyPolicy.SystemProxyServer(proxyPort);
        return new AppliedProxyState(
            UserHiveAvailable: true,
            ProxyEnabled: enable is int value && value == 1,
            ProxyServerMatches: string.Equals(server, expectedServer, StringComparison.OrdinalIgnoreCase),
            ProxyOverrideMatches: string.Equals(overrides, ProxyOverrideValue, StringComparison.OrdinalIgnoreCase),
            AutoConfigDisabled: string.IsNullOrWhiteSpace(autoConfig));
    }

    public static void Restore()
    {
        if (!File.Exists(BackupPath)) {
            return;
        }

        ProxySnapshot snapshot;
        try {
            // Malformed JSON and a null result both become one InvalidOperationException, with the
            // original exception kept as the inner exception.
            snapshot = JsonSerializer.Deserialize<ProxySnapshot>(File.ReadAllText(BackupPath), JsonOptions)
                ?? throw new InvalidOperationException();
        } catch (Exception exception) when (exception is JsonException or InvalidOperationException) {
            throw new InvalidOperationException("Windows 代理恢复数据无效。", exception);
        }

        // The backup's own SID is used rather than authorized.sid, so the values go back to the
        // user they were taken from.
        if (!WindowsSidValidator.IsValid(snapshot.Sid)) {
            throw new InvalidOperationException("Windows 代理恢复用户无效。");
        }

        using var hive = Registry.Users.OpenSubKey(snapshot.Sid, writable: true);
        // When that hive is not loaded, the backup is left in place so a later
        // RestoreStaleIfPresent can retry.
        if (hive is null) {
            return;
        }

        using var settings = hive.CreateSubKey(InternetSettingsPath, writable: true)
            ?? throw new InvalidOperationException("无法恢复 Windows 系统代理设置。");
        snapshot.Restore(settings);
        settings.Flush();
        // The backup is deleted only after writing and flushing succeed; any exception before this
        // point keeps it for another attempt.
        File.Delete(BackupPath);
        NotifyChanged();
    }

    private static void NotifyChanged()
    {
        // Sends WM_SETTINGCHANGE naming the Internet Settings path, waits at most 2000 ms, and
        // ignores the result.
        SendMessageTimeout(HwndBroadcast, WmSettingChange, IntPtr.Zero, InternetSettingsPath, 0x0002, 2000, out _);
    }

    private sealed record ProxySnapshot(
        string Sid,
        RegistrySnapshotValue ProxyEnable,
        RegistrySnapshotValue ProxyServer,
        RegistrySnapshotValue ProxyOverride,
        RegistrySnapshotValue AutoConfigUrl)
    {
        public static ProxySnapshot Read(string sid, RegistryKey settings) => new(
            sid,
            RegistrySnapshotValue.Read(settings, "ProxyEnable"),
            RegistrySnapshotValue.Read(settings, "ProxyServer"),
            RegistrySnapshotValue.Read(settings, "ProxyOverride"),
            RegistrySnapshotValue.Read(settings, "AutoConfigURL"));

        public void Restore(RegistryKey settings)
        {
            ProxyEnable.Restore(settings, "ProxyEnable");
            ProxyServer.Restore(settings, "ProxyServer");
            ProxyOverride.Restore(settings, "ProxyOverride");
            AutoConfigUrl.Restore(settings, "AutoConfigURL");
        }
    }

    /// <summary>
    /// Records one value: an int becomes Dword, a string becomes Text, and an absent value or any
    /// other kind is recorded with Exists false.
    /// </summary>
    private sealed record RegistrySnapshotValue(bool Exists, int? Dword, string? Text)
    {
        public static RegistrySnapshotValue Read(RegistryKey key, string name)
        {
            var raw = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            return raw switch {
                int value => new(true, value, null),
                string value => new(true, null, value),
                _ => new(false, null, null)
            };
        }

        public void Restore(RegistryKey key, string name)
        {
            // Values that did not exist before Apply are removed again rather than left behind.
            if (!Exists) {
                key.DeleteValue(name, throwOnMissingValue: false);
                return;
            }
            if (Dword is { } dwordValue) {
                key.SetValue(name, dwordValue, RegistryValueKind.DWord);
            } else {
                key.SetValue(name, Text ?? string.Empty, RegistryValueKind.String);
            }
        }
    }
}

/// <summary>
/// Per-check results from VerifyApplied; IsApplied requires all five to hold.
/// </summary>
internal sealed record AppliedProxyState(
    bool UserHiveAvailable,
    bool ProxyEnabled,
    bool ProxyServerMatches,
    bool ProxyOverrideMatches,
    bool AutoConfigDisabled)
{
    public bool IsApplied => UserHiveAvailable && ProxyEnabled && ProxyServerMatches && ProxyOverrideMatches && AutoConfigDisabled;
    /// <summary>
    /// Shared all-false result used when the user's settings cannot be opened.
    /// </summary>
    public static AppliedProxyState UserHiveMissing { get; } = new(false, false, false, false, false);
}
