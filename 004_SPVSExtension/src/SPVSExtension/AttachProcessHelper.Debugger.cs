/*
 * This part of the helper wraps a DTE automation object. The constructor casts it to DTE2 and
 * caches its debugger, and GetProcessByName scans that debugger's local processes.
 */
using System;
using System.Linq;
using EnvDTE;
using EnvDTE80;

namespace SPVSExtension
{
    public partial class AttachProcessHelper
    {
        private DTE2 _dte2;
        private EnvDTE.Debugger _debugger;

        private AttachProcessHelper() { }

        public AttachProcessHelper(DTE dte)
        {
            // The cast throws if the object passed in does not expose DTE2.
            _dte = dte;
            _dte2 = (DTE2)dte;
            _debugger = _dte2.Debugger;
        }

        public Process2 GetProcessByName(string processName)
        {
            Processes processes = _debugger.LocalProcesses;

            foreach (Process2 proc in processes)
            {
                // This is a case-sensitive substring test and the first hit wins, so "w3wp"
                // matches "w3wp.exe". An empty processName matches the first process.
                if (proc.Name.Contains(processName))
                {
                    return proc;
                }
            }

            return null;
        }
    }
}
