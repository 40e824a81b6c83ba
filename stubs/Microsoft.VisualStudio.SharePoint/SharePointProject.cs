// Stand-in for the SharePoint tools API of Visual Studio (Microsoft.VisualStudio.SharePoint.dll),
// namespace Microsoft.VisualStudio.SharePoint: only the types and members the extensions call.
// Visual Studio's part, which implements these interfaces, is the stand-in in stubs/VisualStudio.
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Microsoft.VisualStudio.SharePoint
{
    /// <summary>
    /// A project extension, loaded through MEF and initialized once with the project service.
    /// </summary>
    public interface ISharePointProjectExtension
    {
        void Initialize(ISharePointProjectService projectService);
    }

    public interface ISharePointProjectService
    {
        event EventHandler<SharePointProjectMenuItemsRequestedEventArgs> ProjectMenuItemsRequested;

        event EventHandler<SharePointProjectPropertiesRequestedEventArgs> ProjectPropertiesRequested;

        event PropertyChangedEventHandler ProjectPropertyChanged;

        ISharePointProjectLogger Logger { get; }

        /// <summary>
        /// Gives the object of another model (the project file's storage, the automation project)
        /// that stands for the same project.
        /// </summary>
        TTarget Convert<TSource, TTarget>(TSource source);
    }

    public interface ISharePointProject
    {
        IAnnotationDictionary Annotations { get; }

        ISharePointConnection SharePointConnection { get; }

        ISharePointProjectService ProjectService { get; }

        Uri SiteUrl { get; }
    }

    /// <summary>
    /// Objects that extensions keep on a project, one per type.
    /// </summary>
    public interface IAnnotationDictionary
    {
        bool TryGetValue<T>(out T value);

        void Add<T>(T value);
    }

    /// <summary>
    /// Runs a SharePoint command, by the ID of its [SharePointCommand], on the project's site.
    /// </summary>
    public interface ISharePointConnection
    {
        TResult ExecuteCommand<TResult>(string commandId);

        TResult ExecuteCommand<TArg, TResult>(string commandId, TArg arg);
    }

    public interface ISharePointProjectLogger
    {
        void WriteLine(string message, LogCategory category);
    }

    public enum LogCategory
    {
        Status,
        Verbose,
        Action
    }

    public interface IMenuItemCollection
    {
        IMenuItem Add(string text);
    }

    public interface IMenuItem
    {
        event EventHandler<MenuItemEventArgs> Click;
    }

    public class MenuItemEventArgs : EventArgs
    {
        public MenuItemEventArgs(object owner)
        {
            Owner = owner;
        }

        public object Owner { get; }
    }

    public class SharePointProjectMenuItemsRequestedEventArgs : EventArgs
    {
        public SharePointProjectMenuItemsRequestedEventArgs(IMenuItemCollection actionMenuItems)
        {
            ActionMenuItems = actionMenuItems;
        }

        public IMenuItemCollection ActionMenuItems { get; }
    }

    public class SharePointProjectPropertiesRequestedEventArgs : EventArgs
    {
        public SharePointProjectPropertiesRequestedEventArgs(ISharePointProject project, IList<object> propertySources)
        {
            Project = project;
            PropertySources = propertySources;
        }

        public ISharePointProject Project { get; }

        /// <summary>
        /// The objects whose properties the Properties window shows for the project.
        /// </summary>
        public IList<object> PropertySources { get; }
    }

    /// <summary>
    /// The package of the SharePoint tools; its assembly holds their deployment utilities.
    /// </summary>
    public class VSProjectPackage
    {
    }
}
