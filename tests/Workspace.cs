using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

// The tests share the console, the farm setting and this machine's processes.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A fresh copy of the sample SharePoint project and farm, on which the Visual Studio stand-in
    /// runs an extension's jobs as a user would start it.
    /// </summary>
    public sealed class Workspace : IDisposable
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public Workspace()
        {
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(Path.Combine(Bin, "..", "stubs", "sample")))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            Environment.SetEnvironmentVariable("SHAREPOINT_FARM", FarmFile);
        }

        public string ProjectFile => Path.Combine(folder, "SharePointProject1.csproj");

        public string FarmFile => Path.Combine(folder, "farm.xml");

        /// <summary>
        /// Runs VisualStudio.exe with SPVSExtension (and SPVSCommands) or SPAttachExtension (and
        /// SPAttachCommands) on the project, and gives what it printed.
        /// </summary>
        public string Run(string extension, params string[] action)
        {
            string commands = extension.Replace("Extension", "Commands");
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                string[] args = { Path.Combine(Bin, extension + ".dll"), Path.Combine(Bin, commands + ".dll"), ProjectFile };
                VisualStudio.Program.Main(args.Concat(action).ToArray());
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        public static int Count(string output, string line)
        {
            return output.Split('\n').Count(l => l.TrimEnd('\r') == line);
        }

        public int RunningJobs => XDocument.Load(FarmFile).Descendants("RunningJob").Count();

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }
    }
}
