/*
 * Commands registered by name through SharePointCommand each read the site from the command
 * context. One returns the site's web application pool name, and the other starts a timer job
 * through CommandHelper.
 */
using Microsoft.VisualStudio.SharePoint.Commands;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;

namespace SPAttachCommands
{
    public class TimerJobStartResult
    {
        public string ResponseMessage { get; set; }
        public bool Succeeded { get; set; }
    }

    /// <summary>
    /// Contains SharePoint commands.
    /// </summary>
    public class SPAttachCommands
    {
        [SharePointCommand("GetAppPoolName")]
        public static string GetAppPoolName(ISharePointCommandContext context)
        {
            var site = context.Site;
            var webApplication = site.WebApplication;
            var appPool = webApplication.ApplicationPool;
            return appPool.Name;
        }

        /// <summary>
        /// The result is true only when RunNow was called; a missing job, a running job or an error
        /// gives false.
        /// </summary>
        [SharePointCommand("StartServiceJob")]
        public static bool StartServiceJob(ISharePointCommandContext context, string jobName)
        {
            var site = context.Site;

            return CommandHelper.StartServiceJob(site, jobName);
        }

    }
}
