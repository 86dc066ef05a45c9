// Stand-in for what the installer's form calls and .NET Framework 4.8 lacks, compiled only into the
// installer's net48 build (the one that runs here under Mono): IsExternalInit for records, and C# 14
// extension members for Application.SetHighDpiMode / HighDpiMode, Environment.ProcessPath,
// Math.Clamp and FolderBrowserDialog.UseDescriptionForTitle.
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace System.Runtime.CompilerServices
{
    internal static class IsExternalInit;
}

namespace System.Windows.Forms
{
    internal enum HighDpiMode
    {
        DpiUnaware,
        SystemAware,
        PerMonitor,
        PerMonitorV2,
        DpiUnawareGdiScaled,
    }

    internal static class WindowsFormsCompatibility
    {
        extension(Application)
        {
            public static bool SetHighDpiMode(HighDpiMode highDpiMode) => highDpiMode == HighDpiMode.SystemAware;
        }

        extension(FolderBrowserDialog dialog)
        {
            public bool UseDescriptionForTitle
            {
                get => false;
                set { }
            }
        }
    }
}

namespace System
{
    internal static class SystemCompatibility
    {
        extension(Environment)
        {
            public static string? ProcessPath => Process.GetCurrentProcess().MainModule?.FileName;
        }

        extension(Math)
        {
            public static int Clamp(int value, int minimum, int maximum) => value < minimum ? minimum : value > maximum ? maximum : value;
        }
    }
}
