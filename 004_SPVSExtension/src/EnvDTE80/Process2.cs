/*
 * Declares a COM view of a debuggee process that extends EnvDTE.Process with Attach, Name and
 * ProcessID, each bound to a fixed dispatch ID.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using EnvDTE;

namespace EnvDTE80
{
    [ComImport]
    [TypeIdentifier]
    [Guid("95AC1923-6EAA-427C-B43E-6274A8CA6C95")]
    [DefaultMember("Name")]
    public interface Process2 : EnvDTE.Process
    {
        [DispId(1)]
        void Attach();

        string Name
        {
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        int ProcessID
        {
            [DispId(100)]
            get;
        }
    }
}
