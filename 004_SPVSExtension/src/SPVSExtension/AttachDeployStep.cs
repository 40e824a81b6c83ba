/*
 * Registers, through its MEF export, a SharePoint deployment step that hands the deployment's
 * project and the process name vssphost4.exe to ExtensionHelper.AttachToProcessByName. Visual
 * Studio calls Initialize to get the step's name, description and status bar text. It calls
 * Execute when a deployment configuration that contains this step runs.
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
    [DeploymentStep("FenveVo.AttachToVsspHost4")]
    internal class AttachDeployStep : IDeploymentStep
    {
        #region IDeploymentStep Members

        /// <summary>
        /// Returns true for every context, so this check never removes the step from a deployment.
        /// </summary>
        public bool CanExecute(IDeploymentContext context)
        {
            return true;
        }

        public void Execute(IDeploymentContext context)
        {
            ISharePointProject project = context.Project;

            // Only the project and the executable name are passed. The SPVSExtension menu item for
            // VSSPHOST4 makes the same call.
            ExtensionHelper.AttachToProcessByName(project, "vssphost4.exe");
        }

        public void Initialize(IDeploymentStepInfo stepInfo)
        {
            stepInfo.Name = "Attach debugger to VSSPHOST4";

            stepInfo.Description = "This step attaches the debugger to the vssphost4 (if already running) to enable debugging of elements involved in the deployment process, for example, feature receivers.";

            stepInfo.StatusBarMessage = "Attaching to vssphost4...";
        }

        #endregion
    }
}
