/*
 * Declares a COM view of a project that exposes only its owning DTE automation object, read by
 * dispatch ID 200.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace EnvDTE
{
    [ComImport]
    [Guid("866311E6-C887-4143-9833-645F5B93F6F1")]
    [TypeIdentifier]
    [DefaultMember("Name")]
    public interface Project
    {
        DTE DTE
        {
            [DispId(200)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }
}
