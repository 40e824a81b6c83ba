// Stand-in for the SharePoint server object model (Microsoft.SharePoint.dll), namespace
// Microsoft.SharePoint.Administration: a web application of the farm file (see SPSite.cs), its
// application pool, its timer job definitions and the jobs running now.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Administration
{
    public class SPWebApplication
    {
        private readonly string farmFile;
        private readonly XDocument farm;
        private readonly XElement element;

        internal SPWebApplication(string farmFile, XDocument farm, XElement element)
        {
            this.farmFile = farmFile;
            this.farm = farm;
            this.element = element;
        }

        public SPApplicationPool ApplicationPool => new SPApplicationPool((string)element.Attribute("ApplicationPool"));

        public SPJobDefinitionCollection JobDefinitions => new SPJobDefinitionCollection(
            element.Elements("JobDefinition").Select(j => new SPJobDefinition(this, j)).ToList());

        public SPRunningJobCollection RunningJobs => new SPRunningJobCollection(
            element.Elements("RunningJob").Select(r => new SPRunningJob((Guid)r.Attribute("JobDefinitionId"))).ToList());

        /// <summary>
        /// Records a running instance of the job in the farm file, where later requests find it.
        /// </summary>
        internal void AddRunningJob(Guid jobDefinitionId)
        {
            element.Add(new XElement("RunningJob", new XAttribute("JobDefinitionId", jobDefinitionId)));
            farm.Save(farmFile);
        }
    }

    public class SPApplicationPool
    {
        internal SPApplicationPool(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class SPJobDefinition
    {
        private readonly SPWebApplication webApplication;

        internal SPJobDefinition(SPWebApplication webApplication, XElement element)
        {
            this.webApplication = webApplication;
            Id = (Guid)element.Attribute("Id");
            Name = (string)element.Attribute("Name");
            Title = (string)element.Attribute("Title");
        }

        public Guid Id { get; }

        public string Name { get; }

        public string Title { get; }

        /// <summary>
        /// RunNow here only appends a RunningJob entry for this job to the farm file and saves it;
        /// no job code runs and the entry is never removed, whereas SharePoint hands the job to the
        /// timer service, which runs it.
        /// </summary>
        public void RunNow()
        {
            webApplication.AddRunningJob(Id);
        }
    }

    public class SPRunningJob
    {
        internal SPRunningJob(Guid jobDefinitionId)
        {
            JobDefinitionId = jobDefinitionId;
        }

        public Guid JobDefinitionId { get; }
    }

    public class SPJobDefinitionCollection : ReadOnlyCollection<SPJobDefinition>
    {
        internal SPJobDefinitionCollection(IList<SPJobDefinition> jobs) : base(jobs) { }
    }

    public class SPRunningJobCollection : ReadOnlyCollection<SPRunningJob>
    {
        internal SPRunningJobCollection(IList<SPRunningJob> jobs) : base(jobs) { }
    }
}
