/*
 * Exports a deployment step that hands the deployment's project to
 * ExtensionHelper.ClearIECacheFile. The IE cache properties in SPVSProjectProps name this step in
 * their descriptions.
 */
using System.ComponentModel.Composition;
using System.Linq;
using Microsoft.VisualStudio.SharePoint.Deployment;
using Microsoft.VisualStudio.SharePoint;

namespace SPVSExtension
{
    [Export(typeof(IDeploymentStep))]
    [DeploymentStep("FenveVo.ClearIECache")]
    class ClearIECacheDeployStep : IDeploymentStep
    {
        #region IDeploymentStep Members

        /// <summary>
        /// True for every context, so the step runs whenever the deployment configuration includes
        /// it.
        /// </summary>
        public bool CanExecute(IDeploymentContext context)
        {
            return true;
        }

        public void Execute(IDeploymentContext context)
        {
            ISharePointProject project = context.Project;

            // Only the project is passed on.
            ExtensionHelper.ClearIECacheFile(project);
        }

        public void Initialize(IDeploymentStepInfo stepInfo)
        {
            stepInfo.Name = "Clear IE cache";

            stepInfo.Description = "This step deletes the specified files from the Internet Explorer cache of the current user.";

            stepInfo.StatusBarMessage = "IE cache is being cleared...";
        }

        #endregion
    }
}
