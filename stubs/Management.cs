// Stands in for Windows' WMI (System.Management), which does not work under Mono. Its instances
// live in one hand-editable XML file, the repository: the file named by the environment variable
// WMI_REPOSITORY, else wmi-repository.xml beside the exe. One element per instance, named by its
// class; scalar properties are attributes, array properties repeated child elements.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    static class Repository
    {
        static XDocument document;

        static string FileName
        {
            get
            {
                return Environment.GetEnvironmentVariable("WMI_REPOSITORY")
                    ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wmi-repository.xml");
            }
        }

        internal static XElement Root
        {
            get
            {
                if (document == null)
                {
                    document = XDocument.Load(FileName);
                }
                return document.Root;
            }
        }

        // The instances of a class, all of them when property is empty, else those whose property
        // has that value.
        internal static IEnumerable<XElement> Select(string className, string property, string value)
        {
            return Root.Elements(className).Where(instance => property == string.Empty ||
                string.Equals((string)instance.Attribute(property), value, StringComparison.OrdinalIgnoreCase));
        }

        internal static void Save()
        {
            document.Save(FileName);
        }
    }

    class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    class ManagementBaseObject
    {
        protected XElement Instance;

        internal ManagementBaseObject(XElement instance)
        {
            Instance = instance;
        }

        // A property that the instance lacks reads as null; an array property reads as string[].
        public object this[string propertyName]
        {
            get
            {
                Load();
                XAttribute attribute = Instance.Attribute(propertyName);
                if (attribute != null)
                {
                    return attribute.Value;
                }
                string[] items = Instance.Elements(propertyName).Select(item => item.Value).ToArray();
                return items.Length > 0 ? items : null;
            }
            set
            {
                Load();
                Array items = value as Array;
                Instance.SetAttributeValue(propertyName, items == null && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : null);
                Instance.Elements(propertyName).Remove();
                foreach (object item in items ?? new object[0])
                {
                    Instance.Add(new XElement(propertyName, Convert.ToString(item, CultureInfo.InvariantCulture)));
                }
            }
        }

        protected virtual void Load() { }
    }

    class ManagementObject : ManagementBaseObject
    {
        readonly string path;

        // A path names a class and one key, e.g. Win32_NetworkAdapterConfiguration.Index=1.
        public ManagementObject(string path) : base(null)
        {
            this.path = path;
        }

        internal ManagementObject(XElement instance) : base(instance) { }

        public void Get()
        {
            string[] parts = path.Split(new[] { '.', '=' }, 3);
            Instance = Repository.Select(parts[0], parts[1], parts[2]).FirstOrDefault();
            if (Instance == null)
            {
                throw new ManagementException("Not found: " + path);
            }
        }

        protected override void Load()
        {
            if (Instance == null)
            {
                Get();
            }
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject(new XElement(methodName));
        }

        // Changes the instance as Windows' Win32_NetworkAdapterConfiguration methods do and saves
        // the repository.
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            switch (methodName)
            {
                case "EnableStatic":
                    this["IPAddress"] = inParameters["IPAddress"];
                    this["IPSubnet"] = inParameters["SubnetMask"];
                    this["DHCPEnabled"] = false;
                    break;
                case "EnableDHCP":
                    this["DHCPEnabled"] = true;
                    break;
                case "SetGateways":
                    this["DefaultIPGateway"] = inParameters["DefaultIPGateway"];
                    this["GatewayCostMetric"] = inParameters["GatewayCostMetric"];
                    break;
                case "SetDNSServerSearchOrder":
                    this["DNSServerSearchOrder"] = inParameters["DNSServerSearchOrder"];
                    break;
                default:
                    throw new ManagementException("Method not found: " + methodName);
            }
            Repository.Save();
            ManagementBaseObject outParameters = new ManagementBaseObject(new XElement(methodName));
            // ReturnValue is always 0 in this stub, while Windows returns the method's own status
            // code, which is nonzero on failure.
            outParameters["ReturnValue"] = 0;
            return outParameters;
        }
    }

    class ManagementObjectCollection : List<ManagementObject>
    {
        internal ManagementObjectCollection(IEnumerable<ManagementObject> objects) : base(objects) { }
    }

    class SelectQuery
    {
        public SelectQuery(string className)
        {
            QueryString = "select * from " + className;
        }

        public string QueryString { get; private set; }
    }

    class ManagementObjectSearcher
    {
        readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementObjectSearcher(SelectQuery query) : this(query.QueryString) { }

        // Reads "select ... from Class [where Property=value]".
        public ManagementObjectCollection Get()
        {
            Match match = Regex.Match(query, @"\bfrom\s+(\w+)(?:\s+where\s+(\w+)\s*=\s*(\S+))?", RegexOptions.IgnoreCase);
            // Returns every property of each matching instance, whatever the select list names;
            // Windows' WMI fills only the selected properties and keys.
            return new ManagementObjectCollection(Repository.Select(match.Groups[1].Value, match.Groups[2].Value, match.Groups[3].Value)
                .Select(instance => new ManagementObject(instance)));
        }
    }
}
