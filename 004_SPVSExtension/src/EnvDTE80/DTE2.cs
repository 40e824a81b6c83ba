using System;
using System.Reflection;
using System.Runtime.InteropServices;
using EnvDTE;

namespace EnvDTE80
{
    /// <summary>
    /// Only the Debugger property is declared; its DispId is the same as in DTE.
    /// </summary>
    [ComImport]
    [Guid("2EE1E9FA-0AFE-4348-A89F-ED9CB45C99CF")]
    [TypeIdentifier]
    [DefaultMember("Name")]
    public interface DTE2 : EnvDTE.DTE
    {
        new Debugger Debugger
        {
            [DispId(244)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }
}
