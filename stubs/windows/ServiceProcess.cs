// Stand-in for System.ServiceProcess off Windows: ServiceBase runs the service in the foreground
// (OnStart, wait for SIGTERM or Ctrl+C, OnStop); ServiceController reads the state that the
// wireguard.exe / amneziawg.exe / sc.exe stand-ins keep in the shared stand-in state folder.
using System.Runtime.InteropServices;

namespace System.ServiceProcess;

internal enum ServiceControllerStatus
{
    Stopped = 1,
    Running = 4,
}

internal class ServiceBase
{
    public string ServiceName { get; set; } = string.Empty;
    public bool CanStop { get; set; }
    public bool CanShutdown { get; set; }
    public bool AutoLog { get; set; }

    protected virtual void OnStart(string[] args) { }
    protected virtual void OnStop() { }
    protected virtual void OnShutdown() { }

    public static void Run(ServiceBase service)
    {
        using var stopped = new ManualResetEventSlim();
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stopped.Set(); });
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, context => { context.Cancel = true; stopped.Set(); });
        service.OnStart(Environment.GetCommandLineArgs()[1..]);
        Console.WriteLine($"{service.ServiceName} 已启动（前台运行，Ctrl+C 停止）。");
        stopped.Wait();
        service.OnStop();
    }
}

internal sealed class ServiceController(string name) : IDisposable
{
    public ServiceControllerStatus Status
    {
        get
        {
            var path = Path.Combine(Ralvobex.Stubs.StubState.Directory, "services", name);
            if (!File.Exists(path))
            {
                throw new InvalidOperationException($"Service {name} was not found.");
            }
            return File.ReadAllText(path).Trim() == "running" ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
        }
    }

    public void Refresh() { }

    public void Dispose() { }
}
