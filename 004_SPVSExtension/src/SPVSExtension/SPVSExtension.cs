/*
 * Plugs a SharePoint project extension into the project service. Initialize keeps the service and
 * subscribes to the project menu and project properties events. On each properties request, one
 * SPVSProjectProps per project is cached in the project's annotations and offered as a property
 * source. On each menu request, six action items are added. Each handler casts the menu owner to
 * the SharePoint project and calls ExtensionHelper, except the W3WP attach, which resolves a
 * worker process through a SharePoint command and a WMI query. Messages go to the project
 * service's logger, so Initialize must have run first.
 */
using System;
using System.ComponentModel.Composition;
using System.Text;
using EnvDTE;
using Microsoft.Win32;
using Microsoft.VisualStudio.SharePoint.Deployment;
using EnvDTE80;
using Microsoft.VisualStudio.SharePoint;
using Microsoft.VisualStudio.SharePoint.Commands;
using System.Security.Permissions;
using System.Diagnostics;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio;

namespace SPVSExtension
{
    [Export(typeof(ISharePointProjectExtension))]
    class SPVSExtension : ISharePointProjectExtension
    {
        /// <summary>
        /// Set only in Initialize. Every handler that converts a project or logs reads it, and a
        /// null here throws on first use.
        /// </summary>
        ISharePointProjectService _ps;

        #region ISharePointProjectExtensionInterface members

        public void Initialize(ISharePointProjectService projectService)
        {
            _ps = projectService;
            // The events are raised for any project of the service, so each handler reads its
            // project from the event arguments, not from a field.
            _ps.ProjectMenuItemsRequested += ProjectMenuItemsRequested;
            _ps.ProjectPropertiesRequested += ProjectPropertiesRequested;
        }
        #endregion
        
        private void ProjectPropertiesRequested(object sender, SharePointProjectPropertiesRequestedEventArgs e)
        {

            // Get the SPVSProjectProps instance for this project if exists.
            SPVSProjectProps spvsProps;
            // Finds the instance stored by an earlier request, so one SPVSProjectProps, with its
            // single storage conversion, serves every later request for that project.
            if (!e.Project.Annotations.TryGetValue<SPVSProjectProps>(out spvsProps))
            {
                spvsProps = new SPVSProjectProps(e.Project);
                // Store the property pages in an annotation on the SharePoint project object.
                e.Project.Annotations.Add(spvsProps);
            }
            // Added on every request, new or cached. Its public properties show up in the
            // Properties window grouped by their Category attributes.
            e.PropertySources.Add(spvsProps);
        }
       
        private void ProjectMenuItemsRequested(object sender, SharePointProjectMenuItemsRequestedEventArgs e)
        {
         
            // The items are rebuilt on every menu request in this order. The handlers are instance
            // methods so they can reach _ps and the logger.
            var miAttachW3wp = e.ActionMenuItems.Add("Attach debugger to W3WP");
            miAttachW3wp.Click+= miAttachToW3wp_Click;

            var miAttachTimer = e.ActionMenuItems.Add("Attach debugger to OWSTIMER");
            miAttachTimer.Click += miAttachToOwsTimer_Click;
            
            var miAttachVsspHost = e.ActionMenuItems.Add("Attach debugger to VSSPHOST4");
            miAttachVsspHost.Click+= miAttachToVsspHost_Click;

            var miRecycleW3wp = e.ActionMenuItems.Add("Recycle W3WP");
            miRecycleW3wp.Click += miRecycleW3wp_Click;

            var miRestartTimer = e.ActionMenuItems.Add("Restart OWSTIMER");
            miRestartTimer.Click+= miRestartOwsTimer_Click;

            var miRestartTimerJob = e.ActionMenuItems.Add("Start timer jobs");
            miRestartTimerJob.Click += miRestartTimerJob_Click;
        }

        /// <summary>
        /// Restarts timer jobs added to the custom project property named 'Related timer jobs'
        /// </summary>
        private void miRestartTimerJob_Click(object sender, MenuItemEventArgs e)
        {
            // Get the SharePoint project that this operation runs against.
            ISharePointProject project = (ISharePointProject)e.Owner;
            ExtensionHelper.RestartTimerJobs(project);
        }

        /// <summary>
        /// Restarts SharePoint Timer v4 service.
        /// </summary>
        private void miRestartOwsTimer_Click(object sender, MenuItemEventArgs e)
        {
            LogToOutputWindows("Restarting OWSTIMER service...");
            // Waits up to 10 seconds for each stop and start state change.
            if (ExtensionHelper.RestartService("SPTimerV4", 10))
                LogToOutputWindows("OWSTIMER service restarted");
            else
                LogToOutputWindows("Restarting OWSTIMER service failed");
        }

        /// <summary>
        /// Attaches a debugger to W3WP process if exists for the application pool of the project's site.
        /// </summary>
        private void miAttachToW3wp_Click(object sender, MenuItemEventArgs e)
        {
           
            // The owner of a project menu item is the project. The cast throws if any other owner
            // arrives.
            ISharePointProject project = (ISharePointProject)e.Owner;
          
            var scc = project.SharePointConnection;

           
            // The EnvDTE project supplies the DTE. The helper's attach methods enumerate the
            // debugger's local processes from it.
            EnvDTE.Project dteProject = _ps.Convert<ISharePointProject, EnvDTE.Project>(project);

            AttachProcessHelper helper = new AttachProcessHelper(dteProject.DTE);
            // The site URL is only logged. The pool name comes from the command run over the
            // project's SharePoint connection below.
            string siteUrl = project.SiteUrl.AbsoluteUri;
            LogToOutputWindows("Site URL: " + siteUrl);

            string appPoolName = scc.ExecuteCommand<string>("SampleDev.GetAppPoolName");
            LogToOutputWindows("Application pool name: " + appPoolName);

            // 0 comes back when no w3wp.exe command line has an -ap pool name equal to
            // appPoolName, compared without regard to case, for example when the pool has no
            // running worker. That 0 is still passed to AttachToProcessById, whose result picks
            // the message.
            uint appPoolProcessId = helper.GetProcessIdByAppPoolName(appPoolName);
            LogToOutputWindows("Application pool process ID: " + appPoolProcessId);

            LogToOutputWindows("Trying to attach to W3WP process");
            if (helper.AttachToProcessById(appPoolProcessId))
                LogToOutputWindows("Debugger attached to W3WP process");
            else
                LogToOutputWindows("Failed to attach to W3WP process");
        }

        /// <summary>
        /// Attaches a debugger to OWSTIMER process if exists.
        /// </summary>
        private void miAttachToOwsTimer_Click(object sender, MenuItemEventArgs e)
        {
            ISharePointProject project = (ISharePointProject)e.Owner;

            // Unlike the W3WP item, there is no lookup or logging here. The executable name alone
            // selects the target.
            ExtensionHelper.AttachToProcessByName(project, "owstimer.exe");
        }

        /// <summary>
        /// Attaches a debugger to VSSPHOST4 process if exists.
        /// </summary>
        private void miAttachToVsspHost_Click(object sender, MenuItemEventArgs e)
        {
            ISharePointProject project = (ISharePointProject)e.Owner;

            ExtensionHelper.AttachToProcessByName(project, "vssphost4.exe");
        }

        /// <summary>
        /// Recycles W3WP process
        /// </summary>
        private void miRecycleW3wp_Click(object sender, MenuItemEventArgs e)
        {
            ISharePointProject project = (ISharePointProject)e.Owner;

            ExtensionHelper.RecycleW3wp(project);
        }
        
        private void LogToOutputWindows(string message)
        {
            // Every message goes out as LogCategory.Action through the project service captured in
            // Initialize.
            _ps.Logger.WriteLine(message, LogCategory.Action);
        }
    }
}
