// Stand-in for Visual Studio's SharePoint project system: the project service handed to the
// extensions, its logger (the Output window), a SharePoint project opened from its project file,
// its menu items and the deployment context of a step.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Microsoft.VisualStudio.SharePoint;
using Microsoft.VisualStudio.SharePoint.Deployment;

namespace VisualStudio
{
    internal class ProjectService : ISharePointProjectService
    {
        public event EventHandler<SharePointProjectMenuItemsRequestedEventArgs> ProjectMenuItemsRequested;

        public event EventHandler<SharePointProjectPropertiesRequestedEventArgs> ProjectPropertiesRequested;

        public event PropertyChangedEventHandler ProjectPropertyChanged;

        public ISharePointProjectLogger Logger { get; } = new Logger();

        /// <summary>
        /// The project file's build property storage, or the automation (EnvDTE) project; both are
        /// reached by member name, as COM dispatch would.
        /// </summary>
        public TTarget Convert<TSource, TTarget>(TSource source)
        {
            var project = (SharePointProject)(object)source;
            // Only two target types are served here, where Visual Studio also converts a
            // SharePoint project to others such as IVsHierarchy; any other type throws
            // NotSupportedException.
            switch (typeof(TTarget).FullName)
            {
                case "Microsoft.VisualStudio.Shell.Interop.IVsBuildPropertyStorage":
                    return (TTarget)ComObject.Wrap(project.File);
                case "EnvDTE.Project":
                    return (TTarget)ComObject.Wrap(new AutomationProject());
                default:
                    throw new NotSupportedException($"A SharePoint project does not convert to {typeof(TTarget).FullName}.");
            }
        }

        public IList<object> RequestProperties(ISharePointProject project)
        {
            var sources = new List<object>();
            ProjectPropertiesRequested?.Invoke(this, new SharePointProjectPropertiesRequestedEventArgs(project, sources));
            return sources;
        }

        public void OnPropertyChanged(object source, string propertyName)
        {
            ProjectPropertyChanged?.Invoke(source, new PropertyChangedEventArgs(propertyName));
        }

        public int ClickMenuItem(ISharePointProject project, string text)
        {
            var items = new MenuItemCollection();
            // The items are requested afresh for this one click and never shown, where Visual
            // Studio raises the event when the project's shortcut menu opens; only the first item
            // whose text matches exactly runs.
            ProjectMenuItemsRequested?.Invoke(this, new SharePointProjectMenuItemsRequestedEventArgs(items));
            MenuItem item = items.FirstOrDefault(i => i.Text == text);
            if (item == null)
            {
                Console.WriteLine($"No menu item '{text}'");
                return 1;
            }

            item.OnClick(new MenuItemEventArgs(project));
            return 0;
        }
    }

    internal class Logger : ISharePointProjectLogger
    {
        public void WriteLine(string message, LogCategory category)
        {
            // Messages go to the console, prefixed with their category, where Visual Studio writes
            // them to its Output window.
            Console.WriteLine($"{category}: {message}");
        }
    }

    internal class SharePointProject : ISharePointProject
    {
        public SharePointProject(ISharePointProjectService service, string projectFile, Assembly commands)
        {
            ProjectService = service;
            File = new ProjectFile(projectFile);
            File.GetPropertyValue("SiteUrl", string.Empty, 1, out string siteUrl);
            SiteUrl = new Uri(siteUrl);
            SharePointConnection = new SharePointConnection(this, commands);
        }

        public ProjectFile File { get; }

        public IAnnotationDictionary Annotations { get; } = new AnnotationDictionary();

        public ISharePointConnection SharePointConnection { get; }

        public ISharePointProjectService ProjectService { get; }

        public Uri SiteUrl { get; }
    }

    internal class AnnotationDictionary : IAnnotationDictionary
    {
        private readonly Dictionary<Type, object> values = new Dictionary<Type, object>();

        public bool TryGetValue<T>(out T value)
        {
            bool found = values.TryGetValue(typeof(T), out object stored);
            value = found ? (T)stored : default(T);
            return found;
        }

        public void Add<T>(T value)
        {
            values.Add(typeof(T), value);
        }
    }

    internal class MenuItemCollection : List<MenuItem>, IMenuItemCollection
    {
        public IMenuItem Add(string text)
        {
            var item = new MenuItem(text);
            Add(item);
            return item;
        }
    }

    internal class MenuItem : IMenuItem
    {
        public MenuItem(string text)
        {
            Text = text;
        }

        public event EventHandler<MenuItemEventArgs> Click;

        public string Text { get; }

        public void OnClick(MenuItemEventArgs e)
        {
            Click?.Invoke(this, e);
        }
    }

    internal class DeploymentStepInfo : IDeploymentStepInfo
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public string StatusBarMessage { get; set; }
    }

    internal class DeploymentContext : IDeploymentContext
    {
        public DeploymentContext(ISharePointProject project)
        {
            Project = project;
        }

        public ISharePointProject Project { get; }

        public ISharePointProjectLogger Logger => Project.ProjectService.Logger;
    }
}
