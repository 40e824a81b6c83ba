// Stand-in for Visual Studio's build property storage of a project (IVsBuildPropertyStorage): the
// properties are read from and written to the first PropertyGroup of the MSBuild project file.
using System.Linq;
using System.Xml.Linq;

namespace VisualStudio
{
    internal class ProjectFile
    {
        private const int E_FAIL = unchecked((int)0x80004005);
        private readonly string path;

        public ProjectFile(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Fails for a property that the file does not hold.
        /// </summary>
        public int GetPropertyValue(string propName, string configName, uint storage, out string propValue)
        {
            propValue = Find(XDocument.Load(path), propName)?.Value;
            return propValue == null ? E_FAIL : 0;
        }

        public int SetPropertyValue(string propName, string configName, uint storage, string propValue)
        {
            XDocument project = XDocument.Load(path);
            XElement property = Find(project, propName);
            if (property == null)
            {
                property = new XElement(project.Root.Name.Namespace + propName);
                project.Root.Element(project.Root.Name.Namespace + "PropertyGroup").Add(property);
            }
            property.Value = propValue ?? string.Empty;
            project.Save(path);
            return 0;
        }

        private static XElement Find(XDocument project, string propName)
        {
            XNamespace msbuild = project.Root.Name.Namespace;
            return project.Root.Elements(msbuild + "PropertyGroup").Elements(msbuild + propName).FirstOrDefault();
        }
    }
}
