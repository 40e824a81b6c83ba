/*
 * Exposes two SharePoint commands, registered under the strings in their SharePointCommand
 * attributes, that act on the site in the command context. One returns the name of the web
 * application's application pool, and the other passes a job name to CommandHelper to start that
 * timer job.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.VisualStudio.SharePoint.Commands;

namespace SPVSCommands
{
    public class SPVSCommands
    {
        [SharePointCommand("SampleDev.GetAppPoolName")]
        public static string GetAppPoolName(ISharePointCommandContext context)
        {
            SPSite site = context.Site;
            SPWebApplication webApplication = site.WebApplication;
            SPApplicationPool pool = webApplication.ApplicationPool;
            return pool.Name;
        }

        [SharePointCommand("SampleDev.StartTimerJob")]
        public static StartTimerJobResult StartServiceJob(ISharePointCommandContext context, string jobName)
        {
            SPSite site = context.Site;
            // The two-argument overload matches on job name or title alone.
            return CommandHelper.StartServiceJob(site, jobName);
        }
    }

    [System.Serializable]
    public class StartTimerJobResult
    {
        public string ResponseMessage { get; set; }
        public bool Succeeded { get; set; }
    }
}
