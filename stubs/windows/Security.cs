// Stand-in for the Windows security types off Windows: SIDs checked for their form, WindowsIdentity
// whose User is a SID made from the Unix user (S-1-22-1-uid), and pipe ACLs that are kept but not
// enforced (the named pipe is a plain Unix socket); NamedPipeServerStreamAcl makes a plain named pipe.
using System.Security.AccessControl;
using System.Security.Principal;
using Ralvobex.Windows.Core;

namespace System.Security.Principal
{
    internal enum WellKnownSidType
    {
        LocalSystemSid = 22,
        BuiltinAdministratorsSid = 26,
    }

    internal sealed class SecurityIdentifier
    {
        public SecurityIdentifier(string sddlForm)
        {
            if (!WindowsSidValidator.IsValid(sddlForm))
            {
                throw new ArgumentException("The SID is not valid.", nameof(sddlForm));
            }
            Value = sddlForm;
        }

        public SecurityIdentifier(WellKnownSidType sidType, SecurityIdentifier? domainSid)
        {
            Value = sidType == WellKnownSidType.LocalSystemSid ? "S-1-5-18" : "S-1-5-32-544";
        }

        public string Value { get; }

        public override string ToString() => Value;
    }

    internal sealed class WindowsIdentity : IDisposable
    {
        public SecurityIdentifier User { get; } = new("S-1-22-1-" +
            File.ReadLines("/proc/self/status").First(line => line.StartsWith("Uid:")).Split('\t', StringSplitOptions.RemoveEmptyEntries)[1]);

        public static WindowsIdentity GetCurrent() => new();

        public void Dispose() { }
    }
}

namespace System.IO.Pipes
{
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
}
