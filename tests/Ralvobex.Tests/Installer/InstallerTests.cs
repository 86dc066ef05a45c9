/*
 * Runs the real installer against stub tools. The constructor puts a stubs directory first on PATH
 * and points RALVOBEX_STUB_STATE at a temporary folder, where the tests read the service status
 * and service configuration those stubs write. Each test instance gets fresh state and target
 * folders but shares one payload folder under the test output, which the constructor refills with
 * a client assembly and a runtime file. The tests check the installed layout, the authorized SID
 * file, broker service state and progress, and that failed installs leave the previous copy and
 * running service in place.
 */
using System.Reflection;
using Ralvobex.Windows.Installer;

namespace Ralvobex.Tests.Installer;

/// <summary>
/// xUnit runs tests in one collection one at a time, which matters here because they share PATH,
/// environment variables, the payload folder and the SID file under common application data.
/// </summary>
[Collection("broker")]
public class InstallerTests
{
    /// <summary>
    /// One payload folder for all tests, rewritten by every constructor call.
    /// </summary>
    private static readonly string Payload = Path.Combine(AppContext.BaseDirectory, "payload");
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own empty state and target
    /// folders.
    /// </summary>
    private readonly string state = Directory.CreateTempSubdirectory("ralvobex-installer-state").FullName;
    private readonly string target = Directory.CreateTempSubdirectory("ralvobex-target").FullName;
    /// <summary>
    /// Percent values in the order the installer reported them.
    /// </summary>
    private readonly List<int> reported = [];

    public InstallerTests()
    {
        // The stubs directory is stored in the test assembly's metadata. Single throws if that
        // entry is missing or appears twice.
        var stubs = typeof(InstallerTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(item => item.Key == "StubsDirectory").Value;
        // PATH is process-wide and this constructor runs for every test, so the stubs are only
        // prepended when they are not already first.
        if (!(Environment.GetEnvironmentVariable("PATH") ?? "").StartsWith(stubs!))
        {
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }
        Environment.SetEnvironmentVariable("RALVOBEX_STUB_STATE", state);
        Directory.CreateDirectory(Path.Combine(Payload, "runtimes"));
        // The payload client is a copy of the installer's own assembly, so its version matches;
        // FailedVersionCheckRestoresThePreviousInstallation replaces it to break that match.
        File.Copy(typeof(Program).Assembly.Location, Path.Combine(Payload, "岁月穿梭客户端.dll"), overwrite: true);
        File.WriteAllText(Path.Combine(Payload, "runtimes", "wireguard.exe"), "runtime");
    }

    /// <summary>
    /// Progress&lt;T&gt; would post reports to a synchronization context. Recording them directly
    /// means the list is complete as soon as Install returns.
    /// </summary>
    private void Install(string directory) => Program.Install(directory, new SynchronousProgress(reported));

    private sealed class SynchronousProgress(List<int> reported) : IProgress<InstallerProgress>
    {
        public void Report(InstallerProgress value) => reported.Add(value.Percent);
    }

    [Fact]
    public void InstallsThePayloadAuthorizesTheUserAndStartsTheBroker()
    {
        Install(target);
        // A second install runs the upgrade path over an existing copy, after which no .previous
        // backup may be left behind.
        Install(target);

        var installed = Path.Combine(target, "Ralvobex");
        Assert.Equal("runtime", File.ReadAllText(Path.Combine(installed, "runtimes", "wireguard.exe")));
        // The SID file lives under common application data, not the target folder, and only its
        // prefix is checked.
        Assert.StartsWith("S-1-22-1-", File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ralvobex", "Broker", "authorized.sid")));
        Assert.Equal("running", File.ReadAllText(Path.Combine(state, "services", "RalvobexTunnelBroker")).Trim());
        Assert.Contains(Path.Combine(installed, "RalvobexTunnelService.exe"), File.ReadAllText(Path.Combine(state, "service-config", "RalvobexTunnelBroker")));
        Assert.Equal(100, reported[^1]);
        Assert.False(Directory.Exists(installed + ".previous"));
    }

    [Fact]
    public void FailedVersionCheckRestoresThePreviousInstallation()
    {
        Install(target);
        // A marker file that must survive a failed upgrade.
        File.WriteAllText(Path.Combine(target, "Ralvobex", "previous.txt"), "kept");
        // xUnit's own assembly gives the payload client a different version, which the installer
        // must reject.
        File.Copy(typeof(FactAttribute).Assembly.Location, Path.Combine(Payload, "岁月穿梭客户端.dll"), overwrite: true);

        var error = Assert.Throws<InvalidOperationException>(() => Install(target));

        Assert.Equal("安装包中的客户端版本与安装程序不一致，请重新下载安装程序。", error.Message);
        Assert.Equal("kept", File.ReadAllText(Path.Combine(target, "Ralvobex", "previous.txt")));
        Assert.Equal("running", File.ReadAllText(Path.Combine(state, "services", "RalvobexTunnelBroker")).Trim());
        // After the rejection, the old files and the running broker are back, and the installer
        // log records the restore.
        Assert.Contains("已恢复原来的客户端", File.ReadAllText(Program.InstallerLogPath));
    }

    [Fact]
    public void FailedBackupKeepsThePreviousInstallation()
    {
        Install(target);
        File.WriteAllText(Path.Combine(target, "Ralvobex", "previous.txt"), "kept");
        // A plain file sits where the .previous backup folder would go, so the backup step throws
        // IOException. The existing install and the running service must stay as they were.
        File.WriteAllText(Path.Combine(target, "Ralvobex.previous"), "a file in the backup's place");

        Assert.Throws<IOException>(() => Install(target));

        Assert.Equal("kept", File.ReadAllText(Path.Combine(target, "Ralvobex", "previous.txt")));
        Assert.Equal("running", File.ReadAllText(Path.Combine(state, "services", "RalvobexTunnelBroker")).Trim());
    }

    [Fact]
    public void RefusesAFolderInsideTheInstallersOwn()
    {
        // The target is inside the installer's folder, so it is refused before anything is
        // created: no target folder and no service state.
        var error = Assert.Throws<InvalidOperationException>(() => Install(Path.Combine(AppContext.BaseDirectory, "sub")));

        Assert.Equal("安装目录不能与安装程序所在的文件夹重叠，请选择其他位置。", error.Message);
        Assert.False(Directory.Exists(Path.Combine(AppContext.BaseDirectory, "sub")));
        Assert.False(Directory.Exists(Path.Combine(state, "services")));
    }

    [Fact]
    public void SafetyPolicyRules()
    {
        // A trailing slash counts as the same path and a parent counts as overlapping, but whole
        // segments are compared, so Ralvobex2 does not overlap Ralvobex.
        Assert.True(InstallerSafetyPolicy.PathsOverlap("/opt/Ralvobex", "/opt/Ralvobex/"));
        Assert.True(InstallerSafetyPolicy.PathsOverlap("/opt", "/opt/Ralvobex/payload"));
        Assert.False(InstallerSafetyPolicy.PathsOverlap("/opt/Ralvobex", "/opt/Ralvobex2"));
        // Only the client's process name counts; the broker's service process does not.
        Assert.True(InstallerSafetyPolicy.HasRunningClient(["bash", "岁月穿梭客户端"]));
        Assert.False(InstallerSafetyPolicy.HasRunningClient(["RalvobexTunnelService"]));
        // A missing assembly never matches, even when both version strings agree.
        Assert.False(InstallerSafetyPolicy.InstalledVersionMatches(Path.Combine(target, "missing.dll"), "1", "1"));
    }
}
