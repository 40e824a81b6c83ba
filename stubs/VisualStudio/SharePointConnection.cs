// Stand-in for the SharePoint command host of Visual Studio: runs the extension's SharePoint
// commands, the static methods marked [SharePointCommand(id)] in its command assembly, on the
// site at the project's site URL.
using System;
using System.Linq;
using System.Reflection;
using Microsoft.SharePoint;
using Microsoft.VisualStudio.SharePoint;
using Microsoft.VisualStudio.SharePoint.Commands;

namespace VisualStudio
{
    internal class SharePointConnection : ISharePointConnection
    {
        private readonly ISharePointProject project;
        private readonly Assembly commands;

        public SharePointConnection(ISharePointProject project, Assembly commands)
        {
            this.project = project;
            this.commands = commands;
        }

        public TResult ExecuteCommand<TResult>(string commandId)
        {
            return (TResult)Execute(commandId);
        }

        public TResult ExecuteCommand<TArg, TResult>(string commandId, TArg arg)
        {
            return (TResult)Execute(commandId, arg);
        }

        private object Execute(string commandId, params object[] args)
        {
            MethodInfo command = commands.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                .FirstOrDefault(m => m.GetCustomAttribute<SharePointCommandAttribute>()?.Id == commandId);
            if (command == null)
            {
                throw new InvalidOperationException($"The SharePoint command '{commandId}' is not in {commands.GetName().Name}.");
            }

            var context = new CommandContext(new SPSite(project.SiteUrl.AbsoluteUri));
            // The stub runs the command in this process by reflection, building a new SPSite on
            // every call, whereas Visual Studio runs SharePoint commands in a separate host
            // process.
            return command.Invoke(null, new object[] { context }.Concat(args).ToArray());
        }

        private class CommandContext : ISharePointCommandContext
        {
            public CommandContext(SPSite site)
            {
                Site = site;
            }

            public SPSite Site { get; }
        }
    }
}
