// Stand-in for Visual Studio, the host of the extensions: it does Visual Studio's part and no
// more. It loads one extension assembly through MEF, opens a SharePoint project file, and runs one
// project menu item, one deployment step, or the Properties window:
//   VisualStudio.exe EXTENSION.dll COMMANDS.dll PROJECT menu "ITEM TEXT"
//   VisualStudio.exe EXTENSION.dll COMMANDS.dll PROJECT step STEP-ID
//   VisualStudio.exe EXTENSION.dll COMMANDS.dll PROJECT properties ["DISPLAY NAME=VALUE" ...]
// COMMANDS.dll is the extension's SharePoint command assembly, which the project's SharePoint
// connection runs commands from.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Reflection;
using Microsoft.VisualStudio.SharePoint;
using Microsoft.VisualStudio.SharePoint.Deployment;

namespace VisualStudio
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("Usage: VisualStudio.exe EXTENSION.dll COMMANDS.dll PROJECT (menu ITEM | step ID | properties [NAME=VALUE ...])");
                return 2;
            }

            try
            {
                var container = new CompositionContainer(new AssemblyCatalog(Assembly.LoadFrom(args[0])));
                var service = new ProjectService();
                foreach (ISharePointProjectExtension extension in container.GetExportedValues<ISharePointProjectExtension>())
                {
                    extension.Initialize(service);
                }

                // Selecting the project in Solution Explorer, as its menu and the Properties window
                // do, asks the extensions for its properties; a deployment selects nothing.
                var project = new SharePointProject(service, args[2], Assembly.LoadFrom(args[1]));
                IList<object> propertySources = args[3] == "step" ? null : service.RequestProperties(project);

                switch (args[3])
                {
                    case "menu":
                        return service.ClickMenuItem(project, args[4]);
                    case "step":
                        return RunStep(container.GetExportedValues<IDeploymentStep>(), project, args[4]);
                    case "properties":
                        ShowProperties(service, propertySources, args.Skip(4));
                        return 0;
                    default:
                        Console.WriteLine($"Unknown action '{args[3]}'");
                        return 2;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"Error: {e.GetBaseException().Message}");
                return 1;
            }
        }

        private static int RunStep(IEnumerable<IDeploymentStep> steps, SharePointProject project, string id)
        {
            IDeploymentStep step = steps.FirstOrDefault(s => s.GetType().GetCustomAttribute<DeploymentStepAttribute>().Id == id);
            if (step == null)
            {
                Console.WriteLine($"No deployment step '{id}'");
                return 1;
            }

            var info = new DeploymentStepInfo();
            step.Initialize(info);
            Console.WriteLine($"Deployment step {id}: {info.Name}");
            Console.WriteLine(info.Description);

            var context = new DeploymentContext(project);
            if (step.CanExecute(context))
            {
                step.Execute(context);
            }
            return 0;
        }

        /// <summary>
        /// Sets the values given as "display name=value", as the Properties window would, then lists
        /// every property as its converter shows it.
        /// </summary>
        private static void ShowProperties(ProjectService service, IEnumerable<object> sources, IEnumerable<string> assignments)
        {
            Dictionary<string, string> values = assignments.Select(a => a.Split(new[] { '=' }, 2)).ToDictionary(a => a[0], a => a[1]);
            foreach (object source in sources)
            {
                foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(source))
                {
                    if (values.TryGetValue(property.DisplayName, out string text))
                    {
                        // The string array editor takes one item a line; here the items are comma-separated.
                        property.SetValue(source, property.PropertyType == typeof(string[])
                            ? text.Split(',').Select(item => item.Trim()).Where(item => item.Length > 0).ToArray()
                            : property.Converter.ConvertFromString(text));
                        service.OnPropertyChanged(source, property.Name);
                    }
                    Console.WriteLine($"{property.DisplayName}: {property.Converter.ConvertToString(property.GetValue(source))}");
                }
            }
        }
    }
}
