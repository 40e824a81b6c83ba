using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace EnvDTE
{
    /// <summary>
    /// Declared as the base of Process2, which declares the members that are called.
    /// </summary>
    [ComImport]
    [Guid("5C5A0070-F396-4E37-A82A-1B767E272DF9")]
    [TypeIdentifier]
    [DefaultMember("Name")]
    public interface Process
    {
    }
}
