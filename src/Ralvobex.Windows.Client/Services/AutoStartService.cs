/*
 * Turns sign-in auto-start on or off by writing or deleting one value under the current user's Run
 * key. The getter reports enabled only when the stored command is exactly this executable's quoted
 * path followed by the background flag.
 */
using Microsoft.Win32;

namespace Ralvobex.Windows.Client.Services;

/// <summary>Starts the client in the tray at sign-in through the current user's Run key.</summary>
internal static class AutoStartService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Ralvobex";

    private static string Command => $"\"{Environment.ProcessPath}\" --background";

    public static bool IsEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
            // An entry that points at an executable in another folder reads as disabled, and
            // setting the property to true overwrites it with the current path.
            return key?.GetValue(ValueName) is string value && value == Command;
        }
        set
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath)
                ?? throw new InvalidOperationException("无法打开开机启动设置。");
            if (value)
            {
                key.SetValue(ValueName, Command, RegistryValueKind.String);
            }
            else
            {
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            }
        }
    }
}
