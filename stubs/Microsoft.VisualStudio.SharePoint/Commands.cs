// Stand-in for the SharePoint tools API of Visual Studio, namespace
// Microsoft.VisualStudio.SharePoint.Commands: the side that runs inside SharePoint.
using System;
using Microsoft.SharePoint;

namespace Microsoft.VisualStudio.SharePoint.Commands
{
    /// <summary>
    /// Marks a static method that ISharePointConnection.ExecuteCommand runs by this ID; its first
    /// parameter is the command context, its second, if any, the command's argument.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class SharePointCommandAttribute : Attribute
    {
        public SharePointCommandAttribute(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }

    public interface ISharePointCommandContext
    {
        /// <summary>
        /// The site collection at the project's site URL.
        /// </summary>
        SPSite Site { get; }
    }
}
