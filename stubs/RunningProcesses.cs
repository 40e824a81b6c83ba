// Part of the stand-ins (see README.md): this machine's running processes, read from /proc, for the
// stand-ins of the debugger, WMI, the service controller and IIS. Only processes with an executable
// are listed: kernel threads, and processes that have ended but not been reaped yet, are left out.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Stubs
{
    internal static class RunningProcesses
    {
        public static IEnumerable<Process> All()
        {
            return Process.GetProcesses().Where(p => ExecutablePath(p) != null);
        }

        /// <summary>
        /// The processes whose executable has this file name, ignoring case as Windows does.
        /// </summary>
        public static IEnumerable<Process> Named(string fileName)
        {
            return All().Where(p => string.Equals(Path.GetFileName(ExecutablePath(p)), fileName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The full path of the process's executable, or null when it has none.
        /// </summary>
        public static string ExecutablePath(Process process)
        {
            var path = new byte[4096];
            long length = readlink($"/proc/{process.Id}/exe", path, path.Length);
            return length < 0 ? null : Encoding.UTF8.GetString(path, 0, (int)length);
        }

        /// <summary>
        /// The arguments the process was started with, the executable first, joined by spaces.
        /// </summary>
        public static string CommandLine(Process process)
        {
            return File.ReadAllText($"/proc/{process.Id}/cmdline").TrimEnd('\0').Replace('\0', ' ');
        }

        [DllImport("libc", SetLastError = true)]
        private static extern long readlink(string path, byte[] buffer, long size);
    }
}
