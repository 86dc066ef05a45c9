// Stand-in for the Windows security types off Windows (broker and installer, also in the installer's
// net48 build): SIDs checked for their form, WindowsIdentity whose User is a SID made from the Unix
// user (S-1-22-1-uid).
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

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
            if (!Regex.IsMatch(sddlForm, "^S-1-[0-9]+(-[0-9]+)+$"))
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
            File.ReadLines("/proc/self/status").First(line => line.StartsWith("Uid:")).Split(new[] { '\t' }, StringSplitOptions.RemoveEmptyEntries)[1]);

        public static WindowsIdentity GetCurrent() => new();

        public void Dispose() { }
    }
}
