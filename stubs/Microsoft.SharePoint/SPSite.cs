// Stand-in for the SharePoint server object model (Microsoft.SharePoint.dll): only the types and
// members that the command assemblies call. The farm is an XML file that the SHAREPOINT_FARM
// environment variable points at:
//   <Farm>
//     <WebApplication Url="http://localhost/" ApplicationPool="SharePoint - 80">
//       <JobDefinition Id="..." Name="..." Title="..." />
//       <RunningJob JobDefinitionId="..." />
//     </WebApplication>
//   </Farm>
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// A site collection, served by the farm's web application whose URL is the longest prefix of
    /// the requested URL.
    /// </summary>
    public class SPSite
    {
        public SPSite(string requestUrl)
        {
            string farmFile = Environment.GetEnvironmentVariable("SHAREPOINT_FARM");
            if (string.IsNullOrEmpty(farmFile))
            {
                throw new InvalidOperationException("SHAREPOINT_FARM does not name a farm file.");
            }

            XDocument farm = XDocument.Load(farmFile);
            XElement webApplication = farm.Root.Elements("WebApplication")
                .Where(w => requestUrl.StartsWith((string)w.Attribute("Url"), StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(w => ((string)w.Attribute("Url")).Length)
                .FirstOrDefault();
            if (webApplication == null)
            {
                throw new FileNotFoundException($"The Web application at {requestUrl} could not be found.");
            }

            WebApplication = new SPWebApplication(farmFile, farm, webApplication);
        }

        public SPWebApplication WebApplication { get; }
    }
}
