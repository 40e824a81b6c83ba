/*
 * Exports a deployment step that restarts the Windows service named SPTimerV4 through
 * ExtensionHelper.RestartService. It reports the start, the success or the failure to the
 * deployment context's logger. Execute stores that logger in a field before its first message, so
 * LogToOutputWindows can write only once Execute has run.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.SharePoint.Deployment;
using Microsoft.VisualStudio.SharePoint;

namespace SPVSExtension
{
    [Export(typeof(IDeploymentStep))]
    [DeploymentStep("FenveVo.RestartOwsTimer")]
    class RestartOwsTimerDeployStep : IDeploymentStep
    {
        #region IDeploymentStep Members
        /// <summary>
        /// Null until Execute runs, then replaced with the current context's logger on each run.
        /// </summary>
        ISharePointProjectLogger _logger;

        public bool CanExecute(IDeploymentContext context)
        {
            return true;
        }

        public void Execute(IDeploymentContext context)
        {
            _logger = context.Logger;

            LogToOutputWindows("Restarting OWSTIMER service...");
            // The 10 goes to RestartService unchanged. Its boolean result picks the success or the
            // failure message.
            if (ExtensionHelper.RestartService("SPTimerV4", 10))
                LogToOutputWindows("OWSTIMER service restarted");
            else
                LogToOutputWindows("Restarting OWSTIMER service failed");
        }

        public void Initialize(IDeploymentStepInfo stepInfo)
        {
            stepInfo.Name = "Restart OWSTIMER";

            stepInfo.Description = "This step restart OWSTIMER service to reload timer job definition assemblies.";

            stepInfo.StatusBarMessage = "Restarting OWSTIMER service...";
        }
        #endregion

        private void LogToOutputWindows(string message)
        {
            // Guards calls made before any Execute, when no logger has been stored yet. Those
            // messages are dropped instead of throwing.
            if(_logger != null)
                _logger.WriteLine(message, LogCategory.Action);
        }
    }
}
