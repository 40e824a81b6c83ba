// Stand-in for the deployment utilities of the SharePoint tools, in the assembly that holds
// VSProjectPackage. SPVSExtension reaches RecycleAppPool by reflection.
using System.Diagnostics;
using System.IO;
using Microsoft.SharePoint;
using Stubs;

namespace Microsoft.VisualStudio.SharePoint.Deployment
{
    internal static class DeploymentUtils
    {
        /// <summary>
        /// Recycles the application pool of the project's site, as IIS does: the worker process
        /// (w3wp.exe) that serves the pool is ended and a new one is started for it.
        /// </summary>
        internal static void RecycleAppPool(ISharePointProject project)
        {
            string pool = new SPSite(project.SiteUrl.AbsoluteUri).WebApplication.ApplicationPool.Name;
            foreach (Process worker in RunningProcesses.Named("w3wp.exe"))
            {
                if (RunningProcesses.CommandLine(worker).Contains($"-ap \"{pool}\""))
                {
                    worker.Kill();
                }
            }

            // The pool's name and the runtime version stand in quotes on the command line.
            string w3wp = Path.Combine(Path.GetDirectoryName(typeof(DeploymentUtils).Assembly.Location), "w3wp.exe");
            Process.Start(new ProcessStartInfo(w3wp, $"-ap \"\\\"{pool}\\\"\" -v \"\\\"v4.0\\\"\"") { UseShellExecute = false });
        }
    }
}
