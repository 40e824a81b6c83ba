/*
 * Exports a deployment step that passes the deployment's project to
 * ExtensionHelper.RestartTimerJobs. The "Start timer jobs" project menu item makes the same call.
 * Its description ties it to the 'Related timer jobs' project property, which SPVSProjectProps
 * stores as a pipe-separated list.
 */
using System.ComponentModel.Composition;
using EnvDTE;
using Microsoft.Win32;
using Microsoft.VisualStudio.SharePoint.Deployment;
using EnvDTE80;
using Microsoft.VisualStudio.SharePoint;
using Microsoft.VisualStudio.SharePoint.Commands;
using System.Security.Permissions;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio;

namespace SPVSExtension
{
    [Export(typeof(IDeploymentStep))]
    [DeploymentStep("FenveVo.RestartTimerJobs")]
    class StartTimerJobsDeployStep : IDeploymentStep
    {
        #region IDeploymentStep Members

        /// <summary>
        /// True for every context, so an empty 'Related timer jobs' list does not keep the step
        /// from running.
        /// </summary>
        public bool CanExecute(IDeploymentContext context)
        {
            return true;
        }

        public void Execute(IDeploymentContext context)
        {
            ISharePointProject project = context.Project;

            // The same entry point as the menu command, so a deployment and the menu item act
            // alike.
            ExtensionHelper.RestartTimerJobs(project);
        }

        public void Initialize(IDeploymentStepInfo stepInfo)
        {
            stepInfo.Name = "Start timer jobs";

            // The quoted property name matches the DisplayName of RelatedTimerJobs in
            // SPVSProjectProps.
            stepInfo.Description = "This step starts timer jobs selected in the 'Related timer jobs' project property.";

            stepInfo.StatusBarMessage = "Starting selected timer jobs...";
        }

        #endregion
    }
}
