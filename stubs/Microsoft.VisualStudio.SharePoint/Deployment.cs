// Stand-in for the SharePoint tools API of Visual Studio (Microsoft.VisualStudio.SharePoint.dll),
// namespace Microsoft.VisualStudio.SharePoint.Deployment: custom deployment steps.
using System;

namespace Microsoft.VisualStudio.SharePoint.Deployment
{
    /// <summary>
    /// A step of a deployment configuration, exported through MEF with a [DeploymentStep] ID.
    /// </summary>
    public interface IDeploymentStep
    {
        void Initialize(IDeploymentStepInfo stepInfo);

        bool CanExecute(IDeploymentContext context);

        void Execute(IDeploymentContext context);
    }

    public interface IDeploymentStepInfo
    {
        string Name { get; set; }

        string Description { get; set; }

        string StatusBarMessage { get; set; }
    }

    public interface IDeploymentContext
    {
        ISharePointProject Project { get; }

        ISharePointProjectLogger Logger { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DeploymentStepAttribute : Attribute
    {
        public DeploymentStepAttribute(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }
}
