using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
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

        public static string InBin(string file)
        {
            return Path.Combine(Bin, file);
        }

        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public Workspace()
        {
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(Path.Combine(Bin, "..", "stubs", "sample")))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            Environment.SetEnvironmentVariable("SHAREPOINT_FARM", FarmFile);
            Directory.CreateDirectory(CacheFolder);
            Environment.SetEnvironmentVariable("WININET_CACHE", CacheFolder);
        }

        public string ProjectFile => Path.Combine(folder, "SharePointProject1.csproj");

        public string FarmFile => Path.Combine(folder, "farm.xml");

        public string CacheFolder => Path.Combine(folder, "iecache");

        /// <summary>
        /// Puts entries into the IE cache, one file an entry holding its URL, in this order.
        /// </summary>
        public void Cache(params string[] urls)
        {
            for (int i = 0; i < urls.Length; i++)
            {
                File.WriteAllText(Path.Combine(CacheFolder, $"entry{i}"), urls[i] + "\n");
            }
        }

        public string[] CachedUrls()
        {
            return Directory.GetFiles(CacheFolder).OrderBy(f => f).Select(f => File.ReadAllText(f).Trim()).ToArray();
        }

        /// <summary>
        /// Runs VisualStudio.exe with SPVSExtension (and SPVSCommands) or SPAttachExtension (and
        /// SPAttachCommands) on the project, and gives what it printed. A run that has not ended
        /// within a minute fails the test.
        /// </summary>
        public string Run(string extension, params string[] action)
        {
            string commands = extension.Replace("Extension", "Commands");
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                string[] args = { InBin(extension + ".dll"), InBin(commands + ".dll"), ProjectFile };
                var run = new Thread(() => VisualStudio.Program.Main(args.Concat(action).ToArray())) { IsBackground = true };
                run.Start();
                Assert.True(run.Join(TimeSpan.FromMinutes(1)), $"{string.Join(" ", action)} has not ended");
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

        /// <summary>
        /// Starts an executable as IIS or the service control manager would, and waits until it runs.
        /// </summary>
        public static int Start(string executable, string arguments = "")
        {
            int id = Process.Start(new ProcessStartInfo(executable, arguments) { UseShellExecute = false }).Id;
            Await(() => Running(executable).Contains(id));
            return id;
        }

        /// <summary>
        /// Waits up to two seconds for a process to start or end.
        /// </summary>
        public static void Await(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Starts the placeholder w3wp.exe of an application pool, with its command line as IIS gives it.
        /// </summary>
        public static int StartWorkerProcess(string pool)
        {
            return Start(InBin("w3wp.exe"), $"-ap \"\\\"{pool}\\\"\" -v \"\\\"v4.0\\\"\"");
        }

        /// <summary>
        /// Starts a placeholder w3wp.exe that shows an empty command line, as a worker process under
        /// another account shows none to WMI.
        /// </summary>
        public static void StartWorkerProcessWithoutCommandLine()
        {
            int id = Process.Start(new ProcessStartInfo("bash", $"-c \"exec -a '' '{InBin("w3wp.exe")}'\"") { UseShellExecute = false }).Id;
            Await(() => CommandLine(id) == "\0");
            WithoutCommandLine.Add(id);
        }

        private static readonly List<int> WithoutCommandLine = new List<int>();

        /// <summary>
        /// The IDs of the running processes of an executable, or of a placeholder in bin/, by the
        /// path they were started with.
        /// </summary>
        public static int[] Running(string executable)
        {
            string path = InBin(executable);
            return Process.GetProcesses().Where(p => CommandLine(p.Id).Split('\0')[0] == path).Select(p => p.Id).ToArray();
        }

        private static string CommandLine(int id)
        {
            try
            {
                return File.ReadAllText($"/proc/{id}/cmdline");
            }
            catch (IOException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Starts a process whose path has 11 characters, one fewer than owstimer.exe.
        /// </summary>
        public static void StartElevenCharacterProcess()
        {
            File.Copy(InBin("OWSTIMER.EXE"), ElevenCharacterPath, true);
            Start(ElevenCharacterPath);
        }

        private const string ElevenCharacterPath = "/tmp/owstmr";

        public static void EndPlaceholders()
        {
            foreach (int id in new[] { "w3wp.exe", "OWSTIMER.EXE", "vssphost4.exe", ElevenCharacterPath }.SelectMany(Running).Concat(WithoutCommandLine))
            {
                Process.GetProcessById(id).Kill();
            }
            WithoutCommandLine.Clear();
        }

        public void Dispose()
        {
            EndPlaceholders();
            Directory.Delete(folder, true);
        }
    }
}
