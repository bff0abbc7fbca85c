using System.Runtime.InteropServices;

namespace AdminIN
{
    internal static partial class Shortcut
    {
        // The shell's link object (CLSID_ShellLink); new of it gives the COM object behind
        // IShellLinkW and IPersistFile. Where Windows is absent, stubs/win/ShellLink.cs stands in.
        [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
        private class ShellLink
        {
        }
    }
}
