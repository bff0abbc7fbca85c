// Stand-in for Windows' WindowsIdentity under Mono: Mono's throws NotImplementedException for
// User, so this one, derived from it, gives the Unix account a SID. Everything else, and
// WindowsPrincipal's answers, stay Mono's (Administrator is root only).
using System;
using System.Security.Principal;
using Mono.Unix.Native;

namespace AdminIN
{
    internal sealed class WindowsIdentity : System.Security.Principal.WindowsIdentity
    {
        private readonly uint _uid;

        // Mono's token for an identity is the account's uid.
        private WindowsIdentity(uint uid) : base(new IntPtr(uid)) { _uid = uid; }

        // The effective account, the one Mono's own GetCurrent describes.
        public static new WindowsIdentity GetCurrent() { return new WindowsIdentity(Syscall.geteuid()); }

        public new SecurityIdentifier User { get { return SidOf(_uid); } }

        // Root stands for the Administrators group, which is what Windows makes the owner of
        // what an elevated administrator creates; every other account gets a local-account SID
        // whose last part is its uid.
        public static SecurityIdentifier SidOf(uint uid)
        {
            if (uid == 0) return new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            return new SecurityIdentifier("S-1-5-21-0-0-0-" + uid);
        }
    }
}
