/*
 * Starts a SharePoint timer job on demand and reports the outcome as a StartTimerJobResult rather
 * than throwing. StartServiceJob walks the job definitions of the site's web application and picks
 * the first whose Name or Title equals jobName. JobIsRunning then checks the web application's
 * running jobs, and RunNow is called only when no running instance shares that definition's Id.
 * Exceptions are caught and become a failed result that carries their message.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.Diagnostics;

namespace SPVSCommands
{
    public static class CommandHelper
    {
        public static StartTimerJobResult StartServiceJob(SPSite site, string serviceTypeName, string jobName)
        {
            try
            {
                foreach (SPJobDefinition job in site.WebApplication.JobDefinitions)
                {
                    Trace.TraceInformation("Job name: '{0}, title: {1}'", job.Name, job.Title);
                    // String == is ordinal and case-sensitive, and the loop returns on the first
                    // match, so later jobs with the same name or title are never examined.
                    if (job.Name == jobName || job.Title == jobName)
                    {
                        Trace.TraceInformation("Job found");

                        // An already running instance yields Succeeded = false with a message
                        // instead of a second start.
                        if (!JobIsRunning(site.WebApplication.RunningJobs, job))
                        {
                            Trace.TraceInformation("Job starting");
                            job.RunNow();
                            return new StartTimerJobResult() { Succeeded = true };
                        }
                        else
                        {
                            Trace.TraceInformation("Job is already running, cannot be started");

                            return new StartTimerJobResult()
                            {
                                ResponseMessage = "Job is already running, cannot be started",
                                Succeeded = false
                            };
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from enumerating jobs or from RunNow ends here and is reported,
                // not rethrown.
                Trace.TraceError(string.Format("Error in StartServiceJob: '{0}'", ex.Message));

                return new StartTimerJobResult()
                {
                    ResponseMessage = string.Format("Error in StartServiceJob: '{0}'", ex.Message),
                    Succeeded = false
                };
            }
            // Reached only when no job matched, including when the web application has no job
            // definitions.
            Trace.TraceInformation("Job not found");
            return new StartTimerJobResult()
            {
                ResponseMessage = string.Format("Job not found"),
                Succeeded = false
            };
        }

        public static StartTimerJobResult StartServiceJob(SPSite site, string jobName)
        {
            return StartServiceJob(site, null, jobName);
        }

        private static bool JobIsRunning(SPRunningJobCollection runningJobs, SPJobDefinition jobDefinition)
        {
            foreach (SPRunningJob runningJob in runningJobs)
            {
                // Matches by definition Id, so a running job counts even if its name differs from
                // the search text.
                if (jobDefinition.Id == runningJob.JobDefinitionId)
                    return true;
            }
            return false;
        }
    }
}
