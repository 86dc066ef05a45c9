// Stand-in for the named-pipe ACL types off Windows: ACLs are kept but not enforced (the pipe is
// a plain Unix socket); NamedPipeServerStreamAcl makes a plain named pipe.
using System.Security.AccessControl;
using System.Security.Principal;

namespace System.IO.Pipes;

internal enum PipeAccessRights
{
    ReadWrite = 0x2019f,
    FullControl = 0x1f019f,
}

internal sealed record PipeAccessRule(SecurityIdentifier Identity, PipeAccessRights Rights, AccessControlType Type);

internal sealed class PipeSecurity
{
    public List<PipeAccessRule> Rules { get; } = [];

    public void SetAccessRuleProtection(bool isProtected, bool preserveInheritance) { }

    public void AddAccessRule(PipeAccessRule rule) => Rules.Add(rule);
}

internal static class NamedPipeServerStreamAcl
{
    // An instance that never accepts keeps the Unix socket listening between the broker's
    // one-request instances, so that a client waits for the next instance as on Windows
    // instead of being reset when the previous instance closes.
    private static NamedPipeServerStream? listening;

    public static NamedPipeServerStream Create(string pipeName, PipeDirection direction, int maxNumberOfServerInstances,
        PipeTransmissionMode transmissionMode, PipeOptions options, int inBufferSize, int outBufferSize, PipeSecurity? pipeSecurity)
    {
        listening ??= new(pipeName, direction, NamedPipeServerStream.MaxAllowedServerInstances, transmissionMode, options, inBufferSize, outBufferSize);
        return new(pipeName, direction, NamedPipeServerStream.MaxAllowedServerInstances, transmissionMode, options, inBufferSize, outBufferSize);
    }
}
