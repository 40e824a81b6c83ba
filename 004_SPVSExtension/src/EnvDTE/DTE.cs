using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace EnvDTE
{
    /// <summary>
    /// Only the Debugger property is declared; the GUID and DispId have to match the real
    /// interface.
    /// </summary>
    [ComImport]
    [Guid("04A72314-32E9-48E2-9B87-A63603454F3E")]
    [TypeIdentifier]
    [DefaultMember("Name")]
    public interface DTE
    {
        Debugger Debugger
        {
            [DispId(244)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }
}
