/*
 * Runs deployment-time chores for a SharePoint project and writes each step to the project's
 * logger at verbose level. The chores are attaching the debugger to a named process, starting the
 * timer jobs listed in the project's properties through a SharePoint command, restarting a Windows
 * service, recycling the IIS application pool through a non-public method found by reflection, and
 * deleting IE cache entries chosen by ShouldDeleteIECacheFile. RestartTimerJobs and
 * ClearIECacheFile both create the SPVSProjectProps annotation on demand before reading their
 * settings from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.SharePoint;
using SPVSCommands;

namespace SPVSExtension
{
    public static class ExtensionHelper
    {
        #region Internal methods

        internal static void AttachToProcessByName(ISharePointProject project, string processName)
        {
            // The SharePoint project is converted to its EnvDTE Project so that its DTE can seed
            // the attach helper.
            var vsProject = project.ProjectService.Convert<ISharePointProject, Project>(project);
            LogToOutputWindows(project, $"Trying to attach to {processName} process");

            var helper = new AttachProcessHelper(vsProject.DTE);

            // Only the helper's boolean result is logged, and success and failure both return
            // normally.
            if (helper.AttachToProcessByName(processName))
            {
                LogToOutputWindows(project, $"Debugger attached to {processName} process");
            }
            else
            {
                LogToOutputWindows(project, $"Failed to attach to {processName} process");
            }
        }

        /// <summary>
        /// Adds the SPVSProjectProps annotation when the project's properties have not been shown
        /// yet.
        /// </summary>
        internal static void RestartTimerJobs(ISharePointProject project)
        {
            LogToOutputWindows(project, "Restarting timer jobs");
            ISharePointConnection connection = project.SharePointConnection;

            if (!project.Annotations.TryGetValue<SPVSProjectProps>(out _))
            {
                project.Annotations.Add(new SPVSProjectProps(project));
            }

            // The annotation is read again after the possible Add, so props comes from the same
            // store whether it already existed or was just created.
            if (project.Annotations.TryGetValue<SPVSProjectProps>(out var props))
            {
                // The job names are copied before any command runs. A failed result is logged and
                // the loop moves on to the next job.
                List<string> timerJobNames = new List<string>(props.RelatedTimerJobs);
                foreach (string timerJobName in timerJobNames)
                {
                    LogToOutputWindows(project, $"Restarting timer job: {timerJobName}");
                    // Runs the named command over the project's SharePoint connection with the job
                    // name as its argument.
                    StartTimerJobResult result = connection.ExecuteCommand<string, StartTimerJobResult>("SampleDev.StartTimerJob", timerJobName);

                    if (result.Succeeded)
                    {
                        LogToOutputWindows(project, "Job started");
                    }
                    else
                    {
                        LogToOutputWindows(project, result.ResponseMessage);
                    }
                }
            }
        }

        /// <summary>
        /// Stops the service if it is running, then starts it, waiting up to timeOut seconds for
        /// each state. For example, timeOut 30 allows 30 s to stop and another 30 s to start. Any
        /// exception, including a wait timing out, yields false.
        /// </summary>
        internal static bool RestartService(string serviceName, int timeOut)
        {
            try
            {
                TimeSpan svcTimeout = TimeSpan.FromSeconds(timeOut);
                using System.ServiceProcess.ServiceController sc = new System.ServiceProcess.ServiceController(serviceName);

                if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                {
                    sc.Stop();
                    sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, svcTimeout);
                }

                // A service that was already stopped skips the stop step and is simply started.
                sc.Start();
                sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, svcTimeout);
                return true;
            }
            catch
            {
                return false;            
            }
        }

        public static void RecycleW3wp(ISharePointProject project)
        {
            try
            {
                var asm = typeof(Microsoft.VisualStudio.SharePoint.VSProjectPackage).Assembly;
                var deploymentUtilsType = asm.GetType("Microsoft.VisualStudio.SharePoint.Deployment.DeploymentUtils");
                // Only non-public static members are searched. A null result is logged as a
                // failure instead of being invoked.
                var recycleAppPoolMethod = deploymentUtilsType.GetMethod("RecycleAppPool", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                if (recycleAppPoolMethod != null)
                {
                    // An exception thrown inside the invoked method reaches the catch wrapped as a
                    // TargetInvocationException.
                    recycleAppPoolMethod.Invoke(null, new object[] { project });
                    LogToOutputWindows(project, "IIS application pool recycled");
                }
                else
                {
                    LogToOutputWindows(project, "Recycling IIS application pool failed.");
                }
            }
            catch (Exception e)
            {
                LogToOutputWindows(project, $"Recycling IIS application pool failed. Exception: {e.Message}");
            }
        }

        internal static void ClearIECacheFile(ISharePointProject project)
        {
            try
            {
                LogToOutputWindows(project, "Clearing files from IE cache");

                // A project whose properties have not been shown yet gets its annotation here.
                if (!project.Annotations.TryGetValue<SPVSProjectProps>(out _))
                {
                    project.Annotations.Add(new SPVSProjectProps(project));
                }

                // As in RestartTimerJobs, the annotation is read again after the possible Add.
                if (project.Annotations.TryGetValue<SPVSProjectProps>(out var props))
                {
                    string ieCacheFilePattern = props.IECacheFilePattern;
                    IEnumerable<string> ieCacheFileList = props.IECacheFileList;
                    SPVSProjectProps.IECacheDeleteRules ieCacheDeleteRule = props.IECacheDeleteRule;

                    List<string> filesDeleted = new List<string>();
                    // The predicate captures the settings and the shared filesDeleted list, so
                    // every call records its hits in one place.
                    Func<Uri, bool> deleteCheck = (u) => ShouldDeleteIECacheFile(u, ieCacheFilePattern, ieCacheFileList, ieCacheDeleteRule, filesDeleted, project);

                    DeleteIECache.ClearIEFiles(deleteCheck);

                    // filesDeleted only grows through the predicate, so this count is the number
                    // of distinct URLs it approved.
                    LogToOutputWindows(project, $"Number of files deleted from IE cache: {filesDeleted.Count}");
                }
            }
            catch (Exception e)
            {
                LogToOutputWindows(project, $"Clearing files from IE cache failed. Exception: {e.Message}");
            }
        }

        /// <summary>
        /// Decides for one URL. AllFromCurrentSite deletes anything under the project site. Any
        /// other rule requires a name match, and OnlyCurrentSite also requires the site prefix.
        /// </summary>
        internal static bool ShouldDeleteIECacheFile(Uri uri, string filePattern, IEnumerable<string> fileList, SPVSProjectProps.IECacheDeleteRules ieCacheDeleteRule, List<string> filesDeleted, ISharePointProject project)
        {
            bool shouldDeleteFile = false;
            Uri currentSiteUrl = project.SiteUrl;
            // A null or empty pattern turns regex matching off. The regex is rebuilt on every
            // call.
            Regex regex = string.IsNullOrEmpty(filePattern) ? null : new Regex(filePattern);
            List<string> list = fileList == null ? new List<string>() : fileList.ToList();
            // The file name is the last path segment, so a path ending in js/app.js gives "app.js"
            // and a path ending in a slash gives its last folder, such as "js/".
            string fileName = uri.Segments[uri.Segments.Length - 1];
            // True only when the URI starts with the site's absolute URI at position 0, ignoring
            // case.
            bool currentSite = uri.AbsoluteUri.IndexOf(currentSiteUrl.AbsoluteUri, StringComparison.InvariantCultureIgnoreCase) == 0;

            if (ieCacheDeleteRule == SPVSProjectProps.IECacheDeleteRules.AllFromCurrentSite)
            {
                shouldDeleteFile = currentSite;
            }
            else
            {
                // List entries are compared case-insensitively through ToUpper. The regex uses
                // default options, so it is case-sensitive unless the pattern says otherwise.
                shouldDeleteFile =
                    list.Any(f => f.ToUpper() == fileName.ToUpper()) ||
                    (regex != null && regex.IsMatch(fileName));

                if (ieCacheDeleteRule == SPVSProjectProps.IECacheDeleteRules.OnlyCurrentSite)
                {
                    // This is the same as shouldDeleteFile && currentSite.
                    shouldDeleteFile = shouldDeleteFile ? currentSite : false;
                }
            }

            // A URL is logged and counted once, but a repeat call for it still returns true.
            if (shouldDeleteFile && !filesDeleted.Contains(uri.AbsoluteUri))
            {
                filesDeleted.Add(uri.AbsoluteUri);
                LogToOutputWindows(project, $"Deleting file from IE cache: '{uri}'");
            }

            return shouldDeleteFile;
        }

        #endregion

        #region Helper methods

        private static void LogToOutputWindows(ISharePointProject project, string message)
        {
            // Every message from this class goes to the project service logger under the Verbose
            // category.
            project.ProjectService.Logger.WriteLine(message, LogCategory.Verbose);
        }
        #endregion
    }
}
