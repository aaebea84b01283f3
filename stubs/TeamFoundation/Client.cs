// Stand-in for the Team Foundation Server client API (Microsoft.TeamFoundation.Client and friends).
// TFS can't be had here: a server is defined by TeamFoundation/<name>.xml beside this assembly and
// lives in memory for the life of the process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Microsoft.TeamFoundation.Server;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Microsoft.Win32;

namespace Microsoft.TeamFoundation
{
    public class TeamFoundationServerUnauthorizedException : Exception
    {
        public TeamFoundationServerUnauthorizedException(string message) : base(message) { }
    }
}

namespace Microsoft.TeamFoundation.Client.Reporting
{
    // The library imports this namespace; it calls nothing in it.
    internal static class ReportingNamespace { }
}

namespace Microsoft.TeamFoundation.Common
{
    // The library imports this namespace; it calls nothing in it.
    internal static class CommonNamespace { }
}

namespace Microsoft.TeamFoundation.Client
{
    public interface ICredentialsProvider { }

    public class UICredentialsProvider : ICredentialsProvider { }

    public static class TeamFoundationServerFactory
    {
        private static readonly Dictionary<string, TeamFoundationServer> servers =
            new Dictionary<string, TeamFoundationServer>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The credentials provider goes unused here.
        /// </summary>
        public static TeamFoundationServer GetServer(string name, ICredentialsProvider provider)
        {
            lock (servers)
            {
                TeamFoundationServer server;
                if (!servers.TryGetValue(name, out server))
                {
                    string file = Path.Combine(TeamFoundationServer.DataFolder, name + ".xml");
                    if (!File.Exists(file))
                    {
                        throw new System.Net.WebException("TF31002: Unable to connect to this Team Foundation Server: " + name + ".");
                    }
                    XmlDocument definition = new XmlDocument();
                    definition.Load(file);
                    server = new TeamFoundationServer(definition.DocumentElement);
                    servers[name] = server;
                }
                return server;
            }
        }
    }

    public class TeamFoundationServer
    {
        private readonly WorkItemStore store;
        private readonly CommonStructureService css;
        private readonly Registration registration;

        internal static string DataFolder
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(TeamFoundationServer).Assembly.Location), "TeamFoundation"); }
        }

        internal TeamFoundationServer(XmlElement definition)
        {
            css = new CommonStructureService();
            registration = new Registration((XmlElement)definition.SelectSingleNode("database"));
            store = new WorkItemStore(this, css);
            foreach (XmlElement projectElem in definition.SelectNodes("project"))
            {
                store.AddProject(projectElem);
            }
            Microsoft.TeamFoundation.SqlServer.TdsServer.Start(store, 1433);
        }

        /// <summary>
        /// Does nothing here; the real method contacts the server and throws when the user can't be
        /// authenticated.
        /// </summary>
        public void EnsureAuthenticated()
        {
        }

        public object GetService(Type serviceType)
        {
            // Only these three services are given and any other gives null, while the real server
            // also provides others, such as version control.
            if (serviceType == typeof(WorkItemStore)) return store;
            if (serviceType == typeof(ICommonStructureService)) return css;
            if (serviceType == typeof(IRegistration)) return registration;
            return null;
        }
    }

    public static class RegisteredServers
    {
        private const string ServersKey = @"Software\Microsoft\VisualStudio\9.0\TeamFoundation\Servers";

        public static string[] GetServerNames()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ServersKey))
            {
                return key == null ? new string[0] : key.GetValueNames();
            }
        }
    }
}
