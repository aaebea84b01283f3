// Stand-in for System.Management (WMI): reads object properties from System.Management.metabase.xml
// beside this assembly, a small copy of the IIS metabase as WMI's root\MicrosoftIISv2 shows it.
// Unknown namespaces, objects and properties fail as WMI does, with a ManagementException.
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ObjectGetOptions { }

    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }
    }

    public class ManagementScope
    {
        private readonly string path;
        internal XmlElement Namespace;

        public ManagementScope(string path)
        {
            this.path = path;
        }

        public void Connect()
        {
            XmlDocument metabase = new XmlDocument();
            metabase.Load(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(ManagementScope).Assembly.Location), "System.Management.metabase.xml"));
            foreach (XmlElement ns in metabase.DocumentElement.SelectNodes("namespace"))
            {
                if (string.Equals(ns.GetAttribute("path"), path, StringComparison.OrdinalIgnoreCase))
                {
                    Namespace = ns;
                    return;
                }
            }
            throw new ManagementException("Invalid namespace");
        }
    }

    public class ManagementObject
    {
        private readonly XmlElement instance;

        /// <summary>Binds to the instance a path such as Class.Key='Value' names.</summary>
        public ManagementObject(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
        {
            Match match = Regex.Match(path.Path, @"^(\w+)\.(\w+)='([^']*)'$");
            // A scope that has not been connected, or a bad path, throws right here;
            // System.Management connects the scope itself and binds the object only when it is
            // first used, as when a property is read.
            if (scope.Namespace == null || !match.Success)
            {
                throw new ManagementException("Invalid object path");
            }
            foreach (XmlElement candidate in scope.Namespace.SelectNodes(match.Groups[1].Value))
            {
                if (candidate.GetAttribute(match.Groups[2].Value) == match.Groups[3].Value)
                {
                    instance = candidate;
                    return;
                }
            }
            throw new ManagementException("Not found");
        }

        public object this[string propertyName]
        {
            get
            {
                XmlAttribute property = instance.GetAttributeNode(propertyName);
                if (property == null)
                {
                    throw new ManagementException("Not found");
                }
                // Every value comes back as a string; WMI gives each property in its own type.
                return property.Value;
            }
        }
    }
}
