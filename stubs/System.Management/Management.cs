// Stand-in for System.Management (WMI): answers "select * from Win32_Process where Name='...'"
// from this machine's running processes, with their Name, CommandLine and ProcessId.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Stubs;

namespace System.Management
{
    public class ManagementScope
    {
        /// <summary>
        /// Only this machine's namespace is served, whatever the path names.
        /// </summary>
        public ManagementScope(string path)
        {
        }
    }

    public class ManagementObjectSearcher : Component
    {
        private static readonly Regex ProcessQuery = new Regex(@"^select \* from Win32_Process where Name='([^']*)'$", RegexOptions.IgnoreCase);
        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public ManagementScope Scope { get; set; }

        public ManagementObjectCollection Get()
        {
            Match query = ProcessQuery.Match(queryString);
            if (!query.Success)
            {
                throw new NotSupportedException($"The WMI stand-in does not answer '{queryString}'.");
            }

            return new ManagementObjectCollection(RunningProcesses.Named(query.Groups[1].Value)
                .Select(p => new ManagementObject(new Dictionary<string, object>
                {
                    ["Name"] = Path.GetFileName(RunningProcesses.ExecutablePath(p)),
                    ["CommandLine"] = CommandLine(p),
                    ["ProcessId"] = (uint)p.Id,
                }))
                .ToList());
        }

        /// <summary>
        /// WMI gives no command line for a process that it may not inspect; here, for one that shows
        /// an empty command line.
        /// </summary>
        private static string CommandLine(Process process)
        {
            string commandLine = RunningProcesses.CommandLine(process);
            return commandLine.Length == 0 ? null : commandLine;
        }
    }

    public class ManagementObjectCollection : ReadOnlyCollection<ManagementObject>, IDisposable
    {
        internal ManagementObjectCollection(IList<ManagementObject> objects) : base(objects) { }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : Component
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object GetPropertyValue(string propertyName)
        {
            return properties[propertyName];
        }
    }
}
