/*
 * Finds a timer job definition in the site's web application by exact name and runs it at once,
 * unless a running job already has the same definition id. The overload that takes only a job name
 * passes a null service type name to the fuller method. Any exception is traced and reported as
 * false.
 */
using System;
using System.Diagnostics;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace SPAttachCommands
{
    public static class CommandHelper
    {
        /// <summary>
        /// Starts SPServiceJobDefinition if exists.
        /// </summary>
        public static bool StartServiceJob(SPSite site, string serviceTypeName, string jobName)
        {
            try
            {
                foreach (SPJobDefinition jobDefinition in site.WebApplication.JobDefinitions)
                {
                    Trace.TraceInformation("Job name: '{0}'", jobDefinition.Name);
                    
                    // The string comparison is ordinal and case-sensitive, and only the first
                    // matching definition is used because both branches return.
                    if (jobDefinition.Name == jobName)
                    {
                        Trace.TraceInformation("Job found");
                            
                        // This check keeps a job that is already in progress from being started a
                        // second time.
                        if (!JobIsRunning(site.WebApplication.RunningJobs, jobDefinition))
                        {
                            Trace.TraceInformation("Job starting");
                            jobDefinition.RunNow();
                            return true;
                        }
                        Trace.TraceInformation("Job is already running, cannot be started");
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from enumerating the definitions or from RunNow both end here as a
                // traced message.
                Trace.TraceError(String.Format("Error in StartServiceJob: '{0}'", ex.Message));
                return false;
            }

            // This line is reached when no name matched, including when the collection is empty.
            Trace.TraceInformation("Job not found");
            return false;
        }

        /// <summary>
        /// Checks if a specific job is running.
        /// </summary>
        /// <returns>true if job is already running</returns>
        private static bool JobIsRunning(SPRunningJobCollection runningJobs, SPJobDefinition jobDefinition)
        {
            foreach (SPRunningJob runningJob in runningJobs)
            {
                // A running job is matched to a definition by its id, not by its name.
                if (jobDefinition.Id == runningJob.JobDefinitionId)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool StartServiceJob(Microsoft.SharePoint.SPSite site, string jobName)
        {
            return StartServiceJob(site, null, jobName);
        }
    }
}
