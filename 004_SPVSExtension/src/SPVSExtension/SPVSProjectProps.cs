/*
 * Exposes per-project settings in the Visual Studio Properties window and persists each one as a
 * string property in the project file through IVsBuildPropertyStorage. Every getter reads the
 * stored string and falls back to a default when the read fails or comes back empty. Every setter
 * writes straight through, so the object caches no values. String arrays are stored joined by
 * pipes after trimming, and CsvArrayConverter shows them joined by commas. The enum is stored by
 * member name and shown by its Description text through IECacheDeleteRuleConverter. The
 * constructor needs a project whose project service can convert it to build property storage,
 * since every accessor uses that storage.
 */
using System;
using System.Text;
using System.ComponentModel;
using Microsoft.VisualStudio.SharePoint;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio;
using System.Reflection;
using System.Drawing.Design;
using System.Globalization;

namespace SPVSExtension
{
    public class SPVSProjectProps 
    {
        #region Consructor
        public SPVSProjectProps(ISharePointProject myProject)
        {
           // The project is kept only to reach its project service on the next line.
           sharePointProject = myProject;
           // Fetched once here. All four properties read and write through this storage on each
           // access.
           projectStorage = sharePointProject.ProjectService.Convert<ISharePointProject, IVsBuildPropertyStorage>(sharePointProject);
        }
        #endregion

        #region Project properties
        /// <summary>
        /// The name of the property in the project file. Renaming it leaves values saved under the
        /// old name unread.
        /// </summary>
        private const string RelatedTimerJobsPropertyId = "RelatedTimerJobs";
        private const string RelatedTimerJobsPropertyDefaultValue = "";
        /// <summary>
        /// CsvArrayConverter shows the array as one comma-joined line, and the string array editor
        /// edits it item by item.
        /// </summary>
        [TypeConverter(typeof(CsvArrayConverter))]
        [DisplayName("Related timer jobs")]
        [Description("Name of the related timer jobs")]
        [DefaultValue(RelatedTimerJobsPropertyDefaultValue)]
        [Category("SharePoint")]
        [Editor("System.Windows.Forms.Design.StringArrayEditor, System.Design",
            typeof(UITypeEditor))]

        public string[] RelatedTimerJobs
        {
            get
            {
                string currentValue;
                // An empty configuration name reads the configuration-independent value.
                // PST_PROJECT_FILE targets the project file, not the user file.
                var invResult = projectStorage.GetPropertyValue(RelatedTimerJobsPropertyId, string.Empty, (uint)_PersistStorageType.PST_PROJECT_FILE, out currentValue);
                // A failed HRESULT, as for a property never written, is treated the same as an
                // empty value.
                if (!ErrorHandler.Succeeded(invResult) || string.IsNullOrEmpty(currentValue))
                {
                    currentValue = RelatedTimerJobsPropertyDefaultValue;
                }
                

                // Splits on pipes and drops empty parts, then trims. For example, "JobA| JobB||"
                // splits to "JobA" and " JobB", then trims to {"JobA","JobB"}. An empty stored
                // value gives an empty array, never null.
                var csvStringParts = currentValue.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                var csvStringPartsTrimmed = Array.ConvertAll<string, string>(csvStringParts, timerJobName => timerJobName.Trim());
                return csvStringPartsTrimmed;
            }

            set
            {
                // Null saves an empty string, which the getter turns back into an empty array.
                // Each item is trimmed, so items must not be null: {" A ", "B"} saves "A|B". A
                // name containing a pipe reads back as two names.
                string valToSave = value == null ? string.Empty : string.Join("|",Array.ConvertAll<string, string>(value, timerJobName => timerJobName.Trim()));
                projectStorage.SetPropertyValue(RelatedTimerJobsPropertyId, string.Empty, (uint)_PersistStorageType.PST_PROJECT_FILE, valToSave);
            }
        }
        
        /// <summary>
        /// Regular expression pattern for files to be cleaned from IE cache.
        /// </summary>
        private const string IECacheFilePatternPropertyId = "IECacheFilePattern";
        /// <summary>
        /// Unlike the arrays, the pattern is stored and returned exactly as written, with no
        /// splitting or trimming.
        /// </summary>
        private const string IECacheFilePatternPropertyDefaultValue = "";
        [Description("This property specifies a regular expression pattern to determine which files should be deleted from the IE cache when the Clear IE cache deployment step is activated")]
        [DisplayName("IE cache file pattern")]
        [DefaultValue(IECacheFilePatternPropertyDefaultValue)]
        [Category("SharePoint")]
        public string IECacheFilePattern
        {
            get
            {
                string currentValue;
                // Same lookup as RelatedTimerJobs, under its own key.
                var invResult = projectStorage.GetPropertyValue(IECacheFilePatternPropertyId, string.Empty, (uint)_PersistStorageType.PST_PROJECT_FILE, out currentValue);
                if (!ErrorHandler.Succeeded(invResult) || string.IsNullOrEmpty(currentValue))
                {
                    currentValue = IECacheFilePatternPropertyDefaultValue;
                }
                return currentValue;
            }

            // Writes the value verbatim. The getter returns it, or an empty string when nothing is
            // stored.
            set { projectStorage.SetPropertyValue(IECacheFilePatternPropertyId, string.Empty, (uint)_PersistStorageType.PST_PROJECT_FILE, value); }
        }

        /// <summary>
        /// Pipe separated list of files to be cleaned from IE cache.
        /// </summary>
        private const string IECacheFileListPropertyId = "IECacheFileList";
        private const string IECacheFileListPropertyDefaultValue = "";
        /// <summary>
        /// Same array display and editing setup as RelatedTimerJobs.
        /// </summary>
        [DefaultValue(IECacheFileListPropertyDefaultValue)]
        [DisplayName("IE cache file list")]
        [TypeConverter(typeof(CsvArrayConverter))]
        [Description("This property specifies which files should be deleted from the IE cache when the Clear IE cache deployment step is activated")]
        [Category("SharePoint")]
        [Editor("System.Windows.Forms.Design.StringArrayEditor, System.Design",
            typeof(UITypeEditor))]

        public string[] IECacheFileList
        {
            get
            {
                string currentValue;
                var invResult = projectStorage.GetPropertyValue(IECacheFileListPropertyId, string.Empty, (uint)_PersistStorageType.PST_PROJECT_FILE, out currentValue);
                if (!ErrorHandler.Succeeded(invResult) || string.IsNullOrEmpty(currentValue))
                {
                    currentValue = IECacheFileListPropertyDefaultValue;
                }
                // Same pipe splitting and trimming as RelatedTimerJobs. An empty or unreadable
                // value gives an empty array.
                var csvStringParts = currentValue.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                var csvStringPartsTrimmed = Array.ConvertAll<string, string>(csvStringParts, fileName => fileName.Trim());
                return csvStringPartsTrimmed;
            }

            set
            {
                // Same pipe-joined, trimmed form as RelatedTimerJobs, under its own key.
                string valToSave = value == null ? string.Empty : string.Join("|", Array.ConvertAll<string, string>(value, fileName => fileName.Trim()));
                projectStorage.SetPropertyValue(IECacheFileListPropertyId, string.Empty, (uint)_PersistStorageType.PST_PROJECT_FILE, valToSave);
            }
        }

        /// <summary>
        /// Specify delete rule .
        /// </summary>
        private const string IECacheDeleteRulePropertyId = "IECacheDeleteRule";
        /// <summary>
        /// Returned when nothing valid is stored, so a project that never set the rule behaves as
        /// OnlyCurrentSite.
        /// </summary>
        private const IECacheDeleteRules IECacheDeleteRulePropertyDefaultValue = IECacheDeleteRules.OnlyCurrentSite;

        /// <summary>
        /// Lets the Properties window show and accept the enum's Description texts instead of
        /// member names. It keeps the enum type it is built with for the reflection below.
        /// </summary>
        private class IECacheDeleteRuleConverter : EnumConverter
        {
            private Type enumType;

            public IECacheDeleteRuleConverter(Type type) : base(type)
            {
                enumType = type;
            }
            public override bool CanConvertTo(ITypeDescriptorContext context, Type destType)
            {
                // String is the only target offered, so the grid always shows text.
                return destType == typeof(string);
            }
            public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value,
                                             Type destType)
            {
                // Finds the enum field by member name and returns its Description. For example,
                // AllFromCurrentSite gives "All from current site". A member without a Description
                // falls back to its name.
                FieldInfo fi = enumType.GetField(Enum.GetName(enumType, value));
                DescriptionAttribute da = (DescriptionAttribute)Attribute.GetCustomAttribute(fi, typeof(DescriptionAttribute));
                if (da != null)
                    return da.Description;
                else
                    return value.ToString();
            }
            public override bool CanConvertFrom(ITypeDescriptorContext context, Type srcType)
            {
                return srcType == typeof(string);
            }
            public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
            {
                // GetFields also returns the enum's instance value__ field, which has no
                // Description and so never matches.
                FieldInfo[] fields = enumType.GetFields();
                foreach (var fi in fields)
                {
                    DescriptionAttribute da = (DescriptionAttribute)Attribute.GetCustomAttribute(fi,
                        typeof(DescriptionAttribute));
                    // The comparison is exact and case-sensitive, so "No site specific" gives
                    // NoSiteSpecific.
                    if ((da != null) && ((string)value == da.Description))
                        return Enum.Parse(enumType, fi.Name);
                }
                // Text that matches no description is parsed as a member name, so
                // "OnlyCurrentSite" also works. Any other text makes Enum.Parse throw.
                return Enum.Parse(enumType, (string)value);
            }
        }

        /// <summary>
        /// The setter stores member names, not descriptions, so renaming a member stops older saved
        /// values from parsing.
        /// </summary>
        public enum IECacheDeleteRules
        { 
          [Description("Only from current site")]
          OnlyCurrentSite,
          [Description("All from current site")]
          AllFromCurrentSite, 
          [Description("No site specific")]
          NoSiteSpecific
        };
          
         
        [DefaultValue(IECacheDeleteRulePropertyDefaultValue)]
        [DisplayName("IE cache delete rule")]
        [TypeConverter(typeof(IECacheDeleteRuleConverter))]
        [Description("This property specifies the relation between the current SharePoint site and files to be deleted from IE cache")]
        [Category("SharePoint")]
        public IECacheDeleteRules IECacheDeleteRule
        {
            get
            {
                // Starts at the default so that a failed or empty read returns OnlyCurrentSite.
                IECacheDeleteRules result = IECacheDeleteRulePropertyDefaultValue;
                string currentValue;
                var invResult = projectStorage.GetPropertyValue(IECacheDeleteRulePropertyId, string.Empty, (uint)_PersistStorageType.PST_PROJECT_FILE, out currentValue);
                // Only a successful, non-empty read is parsed. Otherwise the initial default
                // stands.
                if (ErrorHandler.Succeeded(invResult) && !string.IsNullOrEmpty(currentValue))
                {
                    // On a failed parse TryParse sets result to the enum's zero value,
                    // OnlyCurrentSite, the same as the default. A numeric string such as "2"
                    // parses to NoSiteSpecific.
                    Enum.TryParse(currentValue, out result);
                }
                return result;
            }

            // Saved as the member name, for example "AllFromCurrentSite", not as the Description
            // text.
            set { projectStorage.SetPropertyValue(IECacheDeleteRulePropertyId, string.Empty, (uint)_PersistStorageType.PST_PROJECT_FILE, value.ToString()); }
        }

       
        #endregion

        #region CsvArrayConverter
        /// <summary>
        /// TypeConverter for displaying and editing array of strings as comma separated strings.
        /// </summary>
        class CsvArrayConverter : ArrayConverter
        {
            /// <summary>
            /// Converts from array of strings as CSV string.
            /// </summary>
            public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
            {
                // Any Array is accepted, not only string arrays. Each item's ToString is appended
                // with ", " between items, so {"a","b"} shows as "a, b".
                var strArrayVal = value as Array;
                if (destinationType == typeof(string) && strArrayVal != null)
                { // create style for editing in Properties window
                    var sb = new System.Text.StringBuilder();
                    for (int i = 0; i < strArrayVal.Length; i++)
                    {
                        // The separator goes before every item but the first. An empty array
                        // yields an empty string.
                        if (sb.Length > 0)
                        {
                            sb.Append(", ");
                        }
                        sb.Append(strArrayVal.GetValue(i));
                    }
                    return sb.ToString();
                }
                // Other target types, or a value that is not an array, get ArrayConverter's own
                // handling.
                return base.ConvertTo(context, culture, value, destinationType);
            }
        }
        #endregion

        #region Private fields
        /// <summary>
        /// Read only in the constructor, to reach the project service.
        /// </summary>
        ISharePointProject sharePointProject;
        private IVsBuildPropertyStorage  projectStorage;

        #endregion
    }
}
