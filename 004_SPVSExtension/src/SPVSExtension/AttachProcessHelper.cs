using System;
using EnvDTE;
using EnvDTE80;
using System.Management;
using System.Text.RegularExpressions;

namespace SPVSExtension
{
    /// <summary>
    /// Helper class for process attaching.
    /// </summary>
    public partial class AttachProcessHelper
    {
        private DTE _dte;

        /// <summary>
        /// Attaches to a process by name.
        /// </summary>
        /// <param name="processName">Name of the process.</param>
        internal bool AttachToProcessByName(string processName)
        {
            Debugger debugger = _dte.Debugger;
            foreach (Process2 process in debugger.LocalProcesses)
            {
                // Suffix test ignoring case: the name must end with processName, so a full path
                // like C:\...\OWSTIMER.EXE matches "owstimer.exe". Only the first match is
                // attached.
                if (process.Name.EndsWith(processName, StringComparison.OrdinalIgnoreCase))
                {
                    process.Attach();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Attaches to a process by ID.
        /// </summary>
        /// <param name="processId">ID of the process.</param>
        internal bool AttachToProcessById(long processId)
        {
            Debugger debugger = _dte.Debugger;
            foreach (Process2 process in debugger.LocalProcesses)
            {
                // Compared against the ID from WMI; 0 never matches a real process, so 0 means
                // failure.
                if (process.ProcessID == processId)
                {
                    process.Attach();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Gets ID of the process for the application pool.
        /// </summary>
        /// <param name="appPoolName">Name of the application pool.</param>
        /// <returns>Process ID</returns>
        internal uint GetProcessIdByAppPoolName(string appPoolName)
        {
            uint result = 0;
            
            // WMI is used because the app pool name appears only in the w3wp command line.
            var scope = new ManagementScope(@"\\localhost\root\cimv2");
            using ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_Process where Name='w3wp.exe'");
            
            searcher.Scope = scope;
            string commandLine;
            string appPoolNameFromCommandLine;
            using ManagementObjectCollection processes = searcher.Get();
            foreach (ManagementObject process in processes)
            {
                using (process)
                {
                    // CommandLine can be null for processes the caller cannot inspect, such as those
                    // under other accounts without elevation; such a process has no pool name.
                    commandLine = (string)process.GetPropertyValue("CommandLine") ?? string.Empty;
                    appPoolNameFromCommandLine = GetAppPoolNameFromCommandLine(commandLine);
                    
                    
                    // Pool names are compared ignoring case; the first match ends the search.
                    if (appPoolNameFromCommandLine.ToUpper() == appPoolName.ToUpper())
                    {
                        result = (uint)process.GetPropertyValue("ProcessId");
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Gets the app pool name from CommandLine property of a w3wp process.
        /// </summary>
        /// <param name="commandLine">Command line of w3wp process.</param>
        internal string GetAppPoolNameFromCommandLine(string commandLine)
        {
            string result = string.Empty;
            // For -ap "SharePoint - 80" -v "14.0" the greedy group captures SharePoint - 80; an
            // empty string is returned unless there is exactly one match.
            Regex nameRegex = new Regex("-ap \"(.+)\" -v", RegexOptions.IgnoreCase);
            var matches = nameRegex.Matches(commandLine);
            if (matches.Count == 1)
            {
                // -ap "SharePoint - 80" -v \"14.0\"\"
                if (matches[0].Groups.Count > 1)
                {
                    result = matches[0].Groups[1].Value;
                }
            }
            return result;
        }
    }
}
