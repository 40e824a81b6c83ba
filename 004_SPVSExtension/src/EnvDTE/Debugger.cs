/*
 * Declares COM type identifiers for the debugger and its process collection so callers can read
 * LocalProcesses and walk it with foreach. Each member is bound to a fixed dispatch ID.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace EnvDTE
{
    [ComImport]
    [Guid("338FB9A0-BAE5-11D2-8AD1-00C04F79E479")]
    [TypeIdentifier]
    public interface Debugger
    {
        Processes LocalProcesses
        {
            [DispId(113)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }

    [ComImport]
    [DefaultMember("Item")]
    [TypeIdentifier]
    [Guid("9F379969-5EAC-4A54-B2BC-6946CFFB56EF")]
    public interface Processes : System.Collections.IEnumerable
    {
        /// <summary>
        /// Dispatch ID -4 is the COM new-enumerator slot. The custom marshaler wraps the COM
        /// enumerator returned there as a .NET IEnumerator.
        /// </summary>
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        System.Collections.IEnumerator GetEnumerator();
    }
}
