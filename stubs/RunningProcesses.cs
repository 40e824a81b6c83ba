// Part of the stand-ins (see README.md): this machine's running processes, read from /proc, for the
// stand-ins of the debugger, WMI, the service controller and IIS. A process that has ended but has
// not been reaped by its parent yet is left out.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Stubs
{
    internal static class RunningProcesses
    {
        public static IEnumerable<Process> All()
        {
            return Process.GetProcesses().Where(p => IsRunning(p.Id));
        }

        /// <summary>
        /// The processes whose executable has this file name, ignoring case as Windows does.
        /// </summary>
        public static IEnumerable<Process> Named(string fileName)
        {
            return All().Where(p => string.Equals(Path.GetFileName(ExecutablePath(p)), fileName, StringComparison.OrdinalIgnoreCase));
        }

        public static string ExecutablePath(Process process)
        {
            try
            {
                return process.MainModule.FileName;
            }
            catch (Exception)
            {
                return process.ProcessName;
            }
        }

        /// <summary>
        /// The arguments the process was started with, the executable first, joined by spaces.
        /// </summary>
        public static string CommandLine(Process process)
        {
            return File.ReadAllText($"/proc/{process.Id}/cmdline").TrimEnd('\0').Replace('\0', ' ');
        }

        private static bool IsRunning(int id)
        {
            try
            {
                string stat = File.ReadAllText($"/proc/{id}/stat");
                return stat[stat.LastIndexOf(')') + 2] != 'Z';
            }
            catch (IOException)
            {
                return false;
            }
        }
    }
}
