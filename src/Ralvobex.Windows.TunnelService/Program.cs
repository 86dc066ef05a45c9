/*
 * Entry point that runs the tunnel broker as a Windows service.
 */
using System.ServiceProcess;

namespace Ralvobex.Windows.TunnelService;

internal static class Program
{
    private static void Main()
    {
        ServiceBase.Run(new TunnelBrokerService());
    }
}
