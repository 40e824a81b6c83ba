/*
 * A Visual Studio extension for SharePoint projects that adds deployment steps and project menu
 * actions. They attach the debugger to SharePoint host processes, restart the SPTimerV4 service,
 * recycle W3WP through the assembly bound to the SPVS alias, and start timer jobs listed in a
 * project property. Menu handlers and deployment steps convert the SharePoint project to its DTE
 * Project and hand its DTE to AttachProcessHelpers, which finds processes through the debugger or
 * WMI. The timer job list lives in the project file as one pipe-joined string. The
 * SPAttachProjectProps object that reads and writes it is cached in the project annotations,
 * created by whichever of ProjectPropertiesRequested or RestartTimerJobs runs first.
 */
extern alias SPVS;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.VisualStudio.SharePoint;
using System.ComponentModel.Composition;
using EnvDTE;
using EnvDTE80;
using System.Management;
using Microsoft.VisualStudio.SharePoint.Deployment;
using System.ServiceProcess;
using Microsoft.VisualStudio.Shell.Interop;

namespace SPAttachExtension
{
    /// <summary>
    /// Deployment step exported through MEF that attaches the IDE debugger to the first local
    /// process whose name ends with "vssphost4.exe". It logs only on success, so nothing is written
    /// when no such process is running.
    /// </summary>
    [DeploymentStep("Attach to vssphost4")]
    [Export(typeof(IDeploymentStep))]
    class AttachDeployStep : IDeploymentStep
    {
        /// <summary>
        /// Assigned from the deployment context on every Execute and null before the first one,
        /// which is why LogToOutputWindows checks it.
        /// </summary>
        ISharePointProjectLogger _logger = null;

        public bool CanExecute(IDeploymentContext context)
        {
            return true;
        }

        public void Execute(IDeploymentContext context)
        {
            _logger = context.Logger;

            #region AttachVsspHost4

            ISharePointProject project = context.Project;
            // Converting to the DTE Project gives access to the DTE, whose Debugger lists and
            // attaches to local processes.
            Project projectDTE = project.ProjectService.Convert<ISharePointProject, Project>(project);
            AttachProcessHelpers ah = new AttachProcessHelpers(projectDTE.DTE);

            if (ah.AttachToProcessByName("vssphost4.exe"))
            {
                LogToOutputWindows("Debugger attached to vssphost4.exe process");
            }

            #endregion
        }

        public void Initialize(IDeploymentStepInfo stepInfo)
        {

        }
        private void LogToOutputWindows(string message)
        {
            if (_logger != null)
            {
                _logger.WriteLine(message, LogCategory.Status);
            }
        }
    }

    /// <summary>
    /// Deployment step that restarts the SPTimerV4 service with the same logic and messages as the
    /// "Restart OWSTIMER" menu item.
    /// </summary>
    [DeploymentStep("Restart OWSTIMER")]
    [Export(typeof(IDeploymentStep))]
    class RestartOwsTimerDeployStep : IDeploymentStep
    {
        ISharePointProjectLogger _logger;

        public bool CanExecute(IDeploymentContext context)
        {
            return true;
        }

        public void Execute(IDeploymentContext context)
        {
            _logger = context.Logger;

            #region RestartOwsTimer
            LogToOutputWindows("Restarting OWSTIMER service...");

            // The 10 is seconds per wait, so a running service can take up to about 20 seconds
            // (stop wait plus start wait) before false is returned.
            if (ExtensionHelper.RestartService("SPTimerV4", 10))
            {
                LogToOutputWindows("OWSTIMER service restarted");
            }
            else
            {
                LogToOutputWindows("Restarting OWSTIMER service failed");
            }
            #endregion
        }

        public void Initialize(IDeploymentStepInfo stepInfo)
        {

        }

        private void LogToOutputWindows(string message)
        {
            if (_logger != null)
            {
                _logger.WriteLine(message, LogCategory.Status);
            }
        }
    }

    /// <summary>
    /// Project extension exported through MEF. Initialize runs once per project service and
    /// subscribes the handlers below, which then run for every SharePoint project.
    /// </summary>
    [Export(typeof(ISharePointProjectExtension))]
    class SPAttach : ISharePointProjectExtension
    {
        ISharePointProjectService _ps;

        public void Initialize(ISharePointProjectService projectService)
        {
            _ps = projectService;
            _ps.ProjectMenuItemsRequested += new EventHandler<SharePointProjectMenuItemsRequestedEventArgs>(ProjectMenuItemsRequested);
            _ps.ProjectPropertiesRequested += new EventHandler<SharePointProjectPropertiesRequestedEventArgs>(ProjectPropertiesRequested);
            _ps.ProjectPropertyChanged += new PropertyChangedEventHandler(ProjectPropertyChanged);
        }

        void ProjectPropertyChanged(object sender, PropertyChangedEventArgs e)
        {

        }

        private void ProjectPropertiesRequested(object sender, SharePointProjectPropertiesRequestedEventArgs e)
        {
            SPAttachProjectProps myProps = null;

            // The props object is cached in the project annotations, one per project.
            // RestartTimerJobs adds it when it runs before this handler has.
            if (!e.Project.Annotations.TryGetValue<SPAttachProjectProps>(out myProps))
            {
                myProps = new SPAttachProjectProps(e.Project);
                e.Project.Annotations.Add<SPAttachProjectProps>(myProps);
            }

            // Registering the object as a property source makes its public properties, here
            // RelatedTimerJobs, appear in the project's property grid.
            e.PropertySources.Add(myProps);
        }

        /// <summary>
        /// Runs each time the project action menu is built, so the five items and their Click
        /// handlers are created fresh on every request.
        /// </summary>
        void ProjectMenuItemsRequested(object sender, SharePointProjectMenuItemsRequestedEventArgs e)
        {
            var miAttachW3wp = e.ActionMenuItems.Add("Attach debugger to W3WP");
            miAttachW3wp.Click += new EventHandler<MenuItemEventArgs>(miAttachToW3wp_Click);

            var miAttachTimer = e.ActionMenuItems.Add("Attach debugger to OWSTIMER");
            miAttachTimer.Click += new EventHandler<MenuItemEventArgs>(miAttachToOwsTimer_Click);

            var miRecycleW3WP = e.ActionMenuItems.Add("Recycle W3WP");
            miRecycleW3WP.Click += new EventHandler<MenuItemEventArgs>(miRecycleW3wp_Click);

            var miRestartTimer = e.ActionMenuItems.Add("Restart OWSTIMER");
            miRestartTimer.Click += new EventHandler<MenuItemEventArgs>(miRestartOwsTimer_Click);

            var miRestartTimerJob = e.ActionMenuItems.Add("Start timer jobs");
            miRestartTimerJob.Click += new EventHandler<MenuItemEventArgs>(miRestartTimerJob_Click);
        }

        void miRestartTimerJob_Click(object sender, MenuItemEventArgs e)
        {
            LogToOutputWindows("Restarting timer jobs");
            // The menu owner is the project the menu was opened on, so the cast holds for items
            // added by ProjectMenuItemsRequested.
            ISharePointProject project = (ISharePointProject)e.Owner;
            ExtensionHelper.RestartTimerJobs(project);
        }

        void miRestartOwsTimer_Click(object sender, MenuItemEventArgs e)
        {
            LogToOutputWindows("Restarting OWSTIMER service...");

            if (ExtensionHelper.RestartService("SPTimerV4", 10))
            {
                LogToOutputWindows("OWSTIMER service restarted");
            }
            else
            {
                LogToOutputWindows("Restarting OWSTIMER service failed");
            }
        }

        void miRecycleW3wp_Click(object sender, MenuItemEventArgs e)
        {
            // Recycling is delegated entirely to the helper in the assembly referenced through the
            // SPVS extern alias.
            SPVS::SPVSExtension.ExtensionHelper.RecycleW3wp((ISharePointProject)e.Owner);
        }

        void miAttachToW3wp_Click(object sender, MenuItemEventArgs e)
        {
            ISharePointProject project = (ISharePointProject)e.Owner;
            ISharePointConnection spDevEnv = project.SharePointConnection;
            Project projectDTE = _ps.Convert<ISharePointProject, Project>(project);
            AttachProcessHelpers ah = new AttachProcessHelpers(projectDTE.DTE);

            string siteUrl = project.SiteUrl.AbsoluteUri;
            LogToOutputWindows("Site URL: " + siteUrl);
            // The pool name comes back from the SharePoint connection's "GetAppPoolName" command
            // and is the only key used to find the worker process.
            string appPoolName = spDevEnv.ExecuteCommand<string>("GetAppPoolName");
            LogToOutputWindows("Application pool name: " + appPoolName);
            // Yields 0 when no w3wp.exe process runs under that pool. The value is still passed
            // on, and "attached" is logged only if a local process has that ID.
            uint appPoolProcId = ah.GetProcessIdByAppPoolName(appPoolName);
            LogToOutputWindows("Application pool process ID: " + appPoolProcId);

            if (ah.AttachToAppPool(appPoolProcId))
            {
                LogToOutputWindows("Debugger attached to W3WP process");
            }
        }

        private void miAttachToOwsTimer_Click(object sender, MenuItemEventArgs e)
        {
            ISharePointProject project = (ISharePointProject)e.Owner;
            Project projectDTE = _ps.Convert<ISharePointProject, Project>(project);
            AttachProcessHelpers ah = new AttachProcessHelpers(projectDTE.DTE);

            // "OWSTIMER.EXE" is matched as a case-insensitive suffix, so the first process whose
            // name ends with it gets the debugger.
            if (ah.AttachToProcessByName("OWSTIMER.EXE"))
            {
                LogToOutputWindows("Debugger attached to OWSTIMER process");
            }
        }

        private void LogToOutputWindows(string message)
        {
             // Unlike the deployment steps, this uses the project service logger, available as
             // soon as Initialize has run.
             _ps.Logger.WriteLine(message, LogCategory.Status);
        }
    }

    /// <summary>
    /// Wraps one DTE instance. Both attach methods attach to the first matching local process and
    /// stop, and the WMI lookup maps an application pool name to the ID of the w3wp.exe process
    /// serving it.
    /// </summary>
    class AttachProcessHelpers
    {
        private DTE _dte;

        public AttachProcessHelpers(DTE dte)
        {
            _dte = dte;
        }

        // Attach to any process by process name
        public bool AttachToProcessByName(string processName)
        {
            EnvDTE.Debugger debugger = _dte.Debugger;

            // Loop through the running processes, try to match process
            // with the incoming process name.
            foreach (Process2 proc in debugger.LocalProcesses)
            {
                // Case-insensitive suffix match, so a full path ending in the name also matches.
                if (proc.Name.EndsWith(processName, StringComparison.OrdinalIgnoreCase))
                {
                    // Returning right after the first attach means later processes with a matching
                    // name are left alone.
                    proc.Attach();
                    return true;
                }
            }

            return false;
        }

        // Attach to application pool by process id
        public bool AttachToAppPool(long appPoolProcId)
        {
            EnvDTE.Debugger debugger = _dte.Debugger;

            // Loop through the running processes, try to match process
            // with the incoming process id.
            foreach (Process2 proc in debugger.LocalProcesses)
            {
                if (proc.ProcessID == appPoolProcId)
                {
                    proc.Attach();
                    return true;
                }
            }

            return false;
        }

        // Retrieving process identifier by given application pool
        public uint GetProcessIdByAppPoolName(string appPoolName)
        {
            uint procId = 0;
            // WMI query on the local cimv2 namespace, limited to processes named w3wp.exe; each
            // result is a Win32_Process instance.
            ManagementScope scope = new ManagementScope("\\\\localhost\\root\\cimv2");
            using ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_Process where Name='w3wp.exe'");
            searcher.Scope = scope;
            using ManagementObjectCollection processes = searcher.Get();

            foreach (ManagementObject process in processes)
            {
                using (process)
                {
                    // CommandLine can be null for processes the caller may not inspect; such a
                    // process reads as one without an -ap argument.
                    string commandLine = (string)process.GetPropertyValue("CommandLine") ?? String.Empty;
                    // A worker started for pool "SharePoint - 80" yields "SharePoint - 80". A
                    // command line without the -ap argument yields an empty string and so only
                    // matches an empty pool name.
                    string currentAppPoolName = GetAppPoolNameFromCommandLine(commandLine);

                    // Both sides are upper-cased, so "SharePoint - 80" matches "sharepoint - 80".
                    // Once a match is found, the loop ends and later w3wp processes are not
                    // checked.
                    if (currentAppPoolName.ToUpper() == appPoolName.ToUpper())
                    {
                        // Win32_Process.ProcessId is a uint32 in WMI, so the boxed value unboxes
                        // directly to uint.
                        procId = (uint)process.GetPropertyValue("ProcessId");
                        break;
                    }
                }
            }
            return procId;
        }

        // Retrieving application pool name from process command line
        public string GetAppPoolNameFromCommandLine(string commandLine)
        {
            string appPoolName = String.Empty;

            // Find path in command line
            Regex regExp = new Regex("-ap \"(.+)\" -v", RegexOptions.IgnoreCase);
            // For `w3wp.exe -ap "SharePoint - 80" -v "v4.0" -l` the pattern captures SharePoint -
            // 80. Because (.+) is greedy, the capture runs to the last `" -v` in the line.
            MatchCollection matches = regExp.Matches(commandLine);

            // Only exactly one match counts. Zero matches leave the empty default, and the name is
            // taken from capture group 1.
            if (matches.Count == 1)
            {
                if (matches[0].Groups.Count > 1)
                {
                    appPoolName = matches[0].Groups[1].Value;
                }
            }

            return appPoolName;
        }
    }

    /// <summary>
    /// Property source shown in the project property grid. It holds no value of its own, so each
    /// get or set of RelatedTimerJobs goes straight to the project file through
    /// IVsBuildPropertyStorage.
    /// </summary>
    public class SPAttachProjectProps
    {
        private const string ProjectFilePropertyId = "RelatedTimerJobs";
        private const string ProjectFilePropertyDefaultValue = "";
        private ISharePointProject sharePointProject;
        private Microsoft.VisualStudio.Shell.Interop.IVsBuildPropertyStorage projectStorage;

        public SPAttachProjectProps(ISharePointProject myProject)
        {
            this.sharePointProject = myProject;
            this.projectStorage = sharePointProject.ProjectService.
                Convert<ISharePointProject, Microsoft.VisualStudio.Shell.Interop.IVsBuildPropertyStorage>(sharePointProject);
        }

        /// <summary>
        /// Gives the grid a one-line summary of the array: {"JobA", "JobB"} shows as "JobA, JobB",
        /// and an empty array shows as an empty string. Other conversions fall back to
        /// ArrayConverter.
        /// </summary>
        private class CsvArrayConverter : ArrayConverter
        {
            public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
            {
                Array array = value as Array;
                if (destinationType == typeof(string) && array != null)
                {
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < array.Length; i++)
                    {
                        if (sb.Length > 0)
                        {
                            sb.Append(", ");
                        }
                        sb.Append(array.GetValue(i));
                    }
                    return sb.ToString();
                }
                else
                {
                    return base.ConvertTo(context, culture, value, destinationType);
                }
            }
        }

        /// <summary>
        /// The editor type is named by string, so the grid's ellipsis button opens the Windows
        /// Forms string array editor, one job name per line.
        /// </summary>
        [TypeConverter(typeof(CsvArrayConverter))]
        [DisplayName("Related timer jobs"), Description("Name of the related timer jobs"), DefaultValue("")]
        [System.ComponentModel.Editor(
            "System.Windows.Forms.Design.StringArrayEditor, System.Design",
            typeof(System.Drawing.Design.UITypeEditor))]
        public string[] RelatedTimerJobs
        {
            get
            {
                int hr;
                string strValue;
                // The property is stored in the project file. An empty configuration name means the
                // property is not tied to one configuration.
                hr = projectStorage.GetPropertyValue(ProjectFilePropertyId, string.Empty, (uint)_PersistStorageType.PST_PROJECT_FILE, out strValue);
                if (!Microsoft.VisualStudio.ErrorHandler.Succeeded(hr) || string.IsNullOrEmpty(strValue))
                {
                    strValue = ProjectFilePropertyDefaultValue;
                }
                // An unset or unreadable property becomes the empty default, which reads back as
                // no jobs.
                return strValue.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            }

            set
            {
                // {"JobA", "JobB"} is stored as "JobA|JobB" and null as an empty string. Because
                // the getter drops empty entries, {"JobA", ""} reads back as {"JobA"}.
                var strValue = (value == null) ? string.Empty : string.Join("|", value);
                projectStorage.SetPropertyValue(ProjectFilePropertyId, string.Empty, (uint)_PersistStorageType.PST_PROJECT_FILE, strValue);
            }
        }
    }

    /// <summary>
    /// Static helpers shared by the menu handlers and the deployment steps; the project argument
    /// supplies both the connection and the logger.
    /// </summary>
    public static class ExtensionHelper
    {
        public static void RestartTimerJobs(ISharePointProject project)
        {
            LogToOutputWindows(project, "Restarting timer jobs");
            ISharePointConnection spDevEnv = project.SharePointConnection;

            SPAttachProjectProps myProps = null;

            // A project whose properties have not been shown yet has no annotation; it gets one
            // here, as the properties handler would give it.
            if (!project.Annotations.TryGetValue<SPAttachProjectProps>(out myProps))
            {
                // Whichever of this method or ProjectPropertiesRequested runs first creates the
                // single cached instance for the project.
                project.Annotations.Add<SPAttachProjectProps>(new SPAttachProjectProps(project));
            }

            // Reading the annotation again picks up the instance just added, so both branches
            // continue with the same object.
            if (project.Annotations.TryGetValue<SPAttachProjectProps>(out myProps))
            {
                // Each read of RelatedTimerJobs parses the project file again, so the list
                // reflects the last saved grid edit.
                List<string> names = new List<string>(myProps.RelatedTimerJobs);

                foreach (var item in names)
                {
                    LogToOutputWindows(project, string.Format("Restarting timer job: {0}", item));
                    // The command returns false for a job that is missing or already running.
                    var jobStarted = spDevEnv.ExecuteCommand<string, bool>("StartServiceJob", item);
                    LogToOutputWindows(project, jobStarted ? "Job started" : "Job not started");
                }
            }
        }

        /// <summary>
        /// timeOut is seconds per wait. Any exception, such as an unknown service name or a wait
        /// that times out, is caught, and the method returns false.
        /// </summary>
        public static bool RestartService(string serviceName, int timeOut)
        {
            try
            {
                TimeSpan timeout = TimeSpan.FromSeconds(timeOut);

                using ServiceController controller = new ServiceController(serviceName);
                // Only a running service is stopped first. A stopped service goes straight to
                // Start, and if Start throws for a service in another state, the result is false.
                if (controller.Status == ServiceControllerStatus.Running)
                {
                    controller.Stop();
                    controller.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                }
                controller.Start();
                controller.WaitForStatus(ServiceControllerStatus.Running, timeout);

                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void LogToOutputWindows(ISharePointProject project, string message)
        {
            project.ProjectService.Logger.WriteLine(message, LogCategory.Status);
        }
    }

    /// <summary>
    /// Deployment step that starts the related timer jobs through the same RestartTimerJobs call as
    /// the "Start timer jobs" menu item, so its messages go to the project service logger.
    /// </summary>
    [DeploymentStep("Restart timer jobs")]
    [Export(typeof(IDeploymentStep))]
    class RestartTimerJobsDeployStep : IDeploymentStep
    {
        ISharePointProjectLogger _logger;
        
        public bool CanExecute(IDeploymentContext context)
        {
            return true;
        }

        public void Execute(IDeploymentContext context)
        {
            ISharePointProject project = context.Project;
            ExtensionHelper.RestartTimerJobs(project);
        }

        public void Initialize(IDeploymentStepInfo stepInfo)
        {

        }
    }
}
