using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Ralvobex.Windows.Core.Common;
using Ralvobex.Windows.Core.Standards;

namespace Ralvobex.Windows.Client.Services;

internal enum TunnelRuntimeStatus
{
    Unavailable,
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
}
