/*
 * WinForms installer: Main shows InstallerForm and returns its ExitCode as the process exit code.
 * Install copies the payload folder beside the installer into a target folder ending in Ralvobex.
 * Before copying it refuses to run while the client is open, stops owned services and processes,
 * and moves any earlier installation to a .previous folder. It then checks the installed client's
 * version, records the current user's SID for the broker and registers and starts the broker
 * service with sc.exe. Any failure restores the earlier folder and service state and rethrows.
 * Each step is logged to installer.log under ProgramData.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;

namespace Ralvobex.Windows.Installer;

internal static class Program
{
    private const string ClientAssembly = InstallerSafetyPolicy.ClientProcessName + ".dll";
    private const string ClientExecutable = InstallerSafetyPolicy.ClientProcessName + ".exe";
    private const string BrokerServiceName = "RalvobexTunnelBroker";
    /// <summary>
    /// Set only after Install completes, so LaunchClient refuses to start anything before a
    /// successful install in this process.
    /// </summary>
    private static string? installedDirectory;

    /// <summary>
    /// Any OS architecture other than Arm64, including x86, reports x64.
    /// </summary>
    internal static string PackageArchitectureLabel =>
        RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64";

    internal static string CurrentVersion
    {
        get
        {
            var version = typeof(Program).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);
            return $"{version.Major}.{version.Minor}.{version.Build} ({version.Revision})";
        }
    }

    internal static string DefaultInstallDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Ralvobex");

    internal static string InstallerLogPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ralvobex", "Logs", "installer.log");

    [STAThread]
    private static int Main()
    {
        ApplicationConfiguration.Initialize();
        using var form = new InstallerForm();
        Application.Run(form);
        return form.ExitCode;
    }

    internal static bool IsClientRunning() =>
        InstallerSafetyPolicy.HasRunningClient(Process.GetProcesses().Select(process => process.ProcessName));

    internal static void LaunchClient()
    {
        var directory = installedDirectory ?? throw new InvalidOperationException("客户端尚未安装。");
        Process.Start(new ProcessStartInfo(Path.Combine(directory, ClientExecutable)) { UseShellExecute = true, WorkingDirectory = directory });
    }

    /// <summary>Installs the payload beside the installer into the chosen folder, keeping the previous installation until it succeeds.</summary>
    internal static void Install(string requestedDirectory, IProgress<InstallerProgress> progress)
    {
        if (string.IsNullOrWhiteSpace(requestedDirectory))
        {
            throw new InvalidOperationException("请选择安装目录。");
        }
        // The path is made absolute and trailing separators are trimmed. "Ralvobex" is then
        // appended unless it is already the last segment, so "D:\Apps\" becomes "D:\Apps\Ralvobex"
        // and "C:\Program Files\Ralvobex\" stays as it is.
        var target = Path.GetFullPath(requestedDirectory.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!string.Equals(Path.GetFileName(target), "Ralvobex", StringComparison.OrdinalIgnoreCase))
        {
            target = Path.Combine(target, "Ralvobex");
        }
        Log($"开始安装 {CurrentVersion} 到 {target}");
        // The target is moved to the backup and may be deleted, so a target that overlaps the
        // installer's own folder is refused.
        if (InstallerSafetyPolicy.PathsOverlap(target, AppContext.BaseDirectory))
        {
            throw Failure("安装目录不能与安装程序所在的文件夹重叠，请选择其他位置。");
        }
        var payload = Path.Combine(AppContext.BaseDirectory, "payload");
        if (!File.Exists(Path.Combine(payload, ClientAssembly)))
        {
            throw Failure("安装包不完整：缺少客户端文件，请重新下载安装程序。");
        }
        // Checked before anything is stopped, so an open client is never killed and the user is
        // asked to exit it.
        if (IsClientRunning())
        {
            throw Failure("岁月穿梭客户端正在运行，请先从任务栏托盘退出客户端。");
        }

        Report(progress, 10, "正在停止岁月穿梭后台组件…");
        foreach (var service in InstallerSafetyPolicy.OwnedTunnelServiceNames)
        {
            // allowFailure because a service may not exist or may already be stopped.
            RunServiceControl(allowFailure: true, "stop", service);
        }
        StopOwnedProcesses();

        var backup = target + ".previous";
        var hadPrevious = Directory.Exists(target);
        // Exit code 0 from "query" means the broker is already registered. This decides "config"
        // versus "create" here, and "start" versus "delete" in Restore.
        var serviceExisted = RunServiceControl(allowFailure: true, "query", BrokerServiceName) == 0;
        var backedUp = false;
        try
        {
            if (Directory.Exists(backup))
            {
                // A leftover backup from an earlier run is removed so the move below has a free
                // destination.
                Directory.Delete(backup, recursive: true);
            }
            if (hadPrevious)
            {
                Report(progress, 20, "正在备份现有客户端…");
                Directory.Move(target, backup);
                // Recorded immediately after the move, so Restore knows the target now holds only
                // new files and the old client sits in the backup.
                backedUp = true;
            }
            Report(progress, 35, "正在复制客户端、官方 VPN 运行时和安全连接服务…");
            CopyDirectory(payload, target);

            Report(progress, 60, "正在校验客户端版本…");
            // The expected product and file versions come from the installer's own assembly. The
            // copied client assembly must match them.
            var expected = FileVersionInfo.GetVersionInfo(typeof(Program).Assembly.Location);
            if (!InstallerSafetyPolicy.InstalledVersionMatches(Path.Combine(target, ClientAssembly), expected.ProductVersion ?? "", expected.FileVersion ?? ""))
            {
                throw Failure("安装包中的客户端版本与安装程序不一致，请重新下载安装程序。");
            }

            Report(progress, 70, "正在授权当前用户使用安全连接服务…");
            WriteAuthorizedSid();

            Report(progress, 85, "正在注册并启动安全连接服务…");
            var binPath = "\"" + Path.Combine(target, "RalvobexTunnelService.exe") + "\"";
            // QuoteArgument wraps the already quoted path again and escapes its inner quotes, so
            // sc.exe receives a quoted image path even when it contains spaces. Each option name
            // such as "binPath=" is its own token, followed by its value.
            RunServiceControl(allowFailure: false, serviceExisted ? "config" : "create", BrokerServiceName, "binPath=", binPath, "start=", "auto");
            RunServiceControl(allowFailure: false, "start", BrokerServiceName);

            if (hadPrevious)
            {
                // The backup is deleted only after the service has started. Any earlier failure
                // leaves it in place for Restore.
                Directory.Delete(backup, recursive: true);
            }
            installedDirectory = target;
            Report(progress, 100, "安装完成");
        }
        catch (Exception exception)
        {
            Log("安装失败：" + exception);
            // Restore logs its own errors rather than throwing, so the original exception is what
            // reaches the caller.
            Restore(target, backup, hadPrevious, backedUp, serviceExisted);
            throw;
        }
    }

    /// <summary>
    /// Undoes a failed install step by step. It deletes the target when it holds only new files,
    /// moves the backup back, then restarts the broker if it existed before or deletes it if this
    /// run created it.
    /// </summary>
    private static void Restore(string target, string backup, bool hadPrevious, bool backedUp, bool serviceExisted)
    {
        try
        {
            // 备份之前失败时，目标文件夹仍是原来的客户端，不能删除。
            if (Directory.Exists(target) && (backedUp || !hadPrevious))
            {
                Directory.Delete(target, recursive: true);
            }
            if (backedUp && Directory.Exists(backup))
            {
                Directory.Move(backup, target);
            }
            RunServiceControl(allowFailure: true, serviceExisted ? "start" : "delete", BrokerServiceName);
            Log(hadPrevious ? "已恢复原来的客户端。" : "已清理未完成的安装。");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Log("恢复原来的客户端失败：" + exception);
        }
    }

    private static void StopOwnedProcesses()
    {
        // Each process with an owned name is killed and given up to 5 seconds to exit. One that
        // has already exited or cannot be opened is logged and skipped.
        foreach (var process in InstallerSafetyPolicy.OwnedProcessNames.SelectMany(Process.GetProcessesByName))
        {
            try
            {
                Log($"停止进程 {process.ProcessName} ({process.Id})");
                process.Kill();
                process.WaitForExit(5000);
            }
            catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
            {
                Log($"无法停止进程 {process.Id}：{exception.Message}");
            }
        }
    }

    private static void CopyDirectory(string source, string destination)
    {
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            // The source prefix is stripped to get the relative path, so payload\runtimes\a.dll
            // lands at target\runtimes\a.dll with its subfolders created.
            var path = Path.Combine(destination, file.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.Copy(file, path, overwrite: true);
        }
    }

    private static void WriteAuthorizedSid()
    {
        // The SID of the account running the installer is written as ASCII to
        // ProgramData\Ralvobex\Broker\authorized.sid. SID text is plain ASCII, so nothing is lost.
        using var identity = WindowsIdentity.GetCurrent();
        var sid = identity.User?.Value ?? throw Failure("无法识别当前 Windows 用户。");
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ralvobex", "Broker");
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, "authorized.sid"), sid, Encoding.ASCII);
        Log("已授权用户 " + sid);
    }

    private static int RunServiceControl(bool allowFailure, params string[] arguments)
    {
        // Arguments are quoted one by one and joined with spaces. Standard output is read to the
        // end before WaitForExit, so a full output pipe cannot block the child process.
        var startInfo = new ProcessStartInfo("sc.exe", string.Join(" ", arguments.Select(QuoteArgument)))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
        };
        using var process = Process.Start(startInfo) ?? throw Failure("无法启动 sc.exe。");
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Log($"sc.exe {string.Join(" ", arguments)} → {process.ExitCode} {output.Trim()}");
        // A nonzero exit throws only when failure is not allowed. Otherwise the exit code is
        // returned for the caller to inspect, as the "query" call does.
        if (process.ExitCode != 0 && !allowFailure)
        {
            throw Failure($"安全连接服务配置失败（sc.exe {arguments[0]}：{process.ExitCode}）。");
        }
        return process.ExitCode;
    }

    /// <summary>
    /// Quotes an argument that is empty or contains a space or quote, escaping inner quotes with a
    /// backslash. For example, a b becomes "a b", while start= passes through unchanged.
    /// </summary>
    private static string QuoteArgument(string argument) =>
        argument.Length > 0 && !argument.Any(character => character is ' ' or '"')
            ? argument
            : "\"" + argument.Replace("\"", "\\\"") + "\"";

    /// <summary>
    /// Logs the message and returns the exception rather than throwing it, so callers write throw
    /// Failure(...) and the compiler still sees the throw.
    /// </summary>
    private static InvalidOperationException Failure(string message)
    {
        Log(message);
        return new InvalidOperationException(message);
    }

    /// <summary>
    /// Each progress step goes to the log as well as to the form.
    /// </summary>
    private static void Report(IProgress<InstallerProgress> progress, int percent, string message)
    {
        Log(message);
        progress.Report(new InstallerProgress(percent, message));
    }

    private static void Log(string message)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(InstallerLogPath)!);
            // Each line starts with a local-time timestamp and is appended as UTF-8.
            File.AppendAllText(InstallerLogPath, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}", Encoding.UTF8);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // 日志写入失败不影响安装。
        }
    }
}
