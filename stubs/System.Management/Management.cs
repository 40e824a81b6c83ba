// Stand-in for System.Management (WMI): answers "select * from Win32_Process where Name='...'"
// from this machine's running processes, with their Name, CommandLine and ProcessId.
using System.Collections.Generic;
using System.Collections.ObjectModel;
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

    public class ManagementObjectSearcher
    {
        private static readonly Regex ProcessQuery = new Regex(@"^select \* from Win32_Process where Name='([^']*)'$", RegexOptions.IgnoreCase);
        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        /// <summary>
        /// Never read here; Get always searches this machine.
        /// </summary>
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
                    ["CommandLine"] = RunningProcesses.CommandLine(p),
                    ["ProcessId"] = (uint)p.Id,
                }))
                .ToList());
        }
    }

    public class ManagementObjectCollection : ReadOnlyCollection<ManagementObject>
    {
        internal ManagementObjectCollection(IList<ManagementObject> objects) : base(objects) { }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object GetPropertyValue(string propertyName)
        {
            // An unknown property name throws KeyNotFoundException here, where WMI throws
            // ManagementException.
            return properties[propertyName];
        }
    }
}
