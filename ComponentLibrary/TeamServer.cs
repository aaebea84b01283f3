using System;
using System.Xml;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Server;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

using Microsoft.TeamFoundation.Client.Reporting;
using tfs = Microsoft.TeamFoundation.Client;
using tfl = Microsoft.TeamFoundation;

namespace ComponentLibrary
{
    /// <summary>
    /// Encapsulate information and access to Team Foundation Server.
    /// </summary>
    public class TeamServer
    {
        #region private internal fields
        private TeamFoundationServer tfs;
		private WorkItemStore wis;
        private TeamProjectEx[] projects;
        private ICommonStructureService commonStructureService;
        private string witDBConnectionString;
        #endregion

		#region constructor member section
        public TeamServer(string serverName)
        {
            // UICredentialsProvider can prompt the user interactively if the current credentials
            // are rejected.
            Microsoft.TeamFoundation.Client.UICredentialsProvider cp = new Microsoft.TeamFoundation.Client.UICredentialsProvider(); 
            tfs = TeamFoundationServerFactory.GetServer(serverName, cp);
            try
            {
                // Authentication is forced here so that access failures surface in the
                // constructor, wrapped with the server name.
                tfs.EnsureAuthenticated();
            }
            catch (Microsoft.TeamFoundation.TeamFoundationServerUnauthorizedException unauthx)
            {
                throw new Exception(string.Format(Properties.Resources.ServerAccessExceptionMessage, serverName, unauthx.Message), unauthx);
            }

            wis = (WorkItemStore)tfs.GetService(typeof(WorkItemStore));
            commonStructureService = (ICommonStructureService)tfs.GetService(typeof(ICommonStructureService));
            // Construction fails if no WIT DB is registered, so an instance always holds the
            // connection string when created.
            if (!GetWitDatabaseConnectionString(tfs, out witDBConnectionString))
            {
                throw new Exception(Properties.Resources.InvalidWitDBConnectionString);
            }

            // The project list is captured once during construction. Projects added on the server
            // later do not appear in it.
            int count = wis.Projects.Count;
            this.projects = new TeamProjectEx[count];
            for (int index = 0; index < count; index++)
            {
                projects[index] = new TeamProjectEx(wis.Projects[index], wis, this);
            }
		}
		#endregion
		#region public member section

        /// <summary>
        /// Retrieves the names of the servers registered on the system.
        /// </summary>
        /// <returns>
        /// An array of server names (in the format of 'ServerName:Port').
        /// </returns>
        public static string[] GetServerNames()
        {
            return RegisteredServers.GetServerNames();
        }

        /// <summary>
        /// Returns the server's team projects collection.
        /// </summary>
        /// <returns>The list of team projects defined on this team foundation server.</returns>
		public TeamProjectEx[] Projects
		{
			get
			{
                return projects;
			}
		}

        /// <summary>
        /// Gets a specific project.
        /// </summary>
        /// <param name="name">The name of the project.</param>
        /// <returns>The specified project (or null if it does not exist)</returns>
        public TeamProjectEx GetProject(string name)
        {
            // This is a linear search using case-sensitive string equality, and the first match
            // wins.
            foreach (TeamProjectEx project in projects)
            {
                if (project.Name == name)
                {
                    return project;
                }
            }
            return null;
        }
        #endregion

		#region private member section
        /// <summary>
        /// Returns the first "WIT DB" entry found across all registration entries. On false,
        /// connectionString is left null.
        /// </summary>
        private bool GetWitDatabaseConnectionString(TeamFoundationServer tfs, out string connectionString)
        {
            bool found = false;
            connectionString = null;
            IRegistration reg = (IRegistration)tfs.GetService(typeof(IRegistration));

            RegistrationEntry[] entries = reg.GetRegistrationEntries("WorkItemTracking");

            if (entries.Length > 0)
            {
                foreach (RegistrationEntry re in entries)
                {
                    foreach (Database db in re.Databases)
                    {
                        if (db.Name == "WIT DB")
                        {
                            connectionString = db.ConnectionString;
                            // The stored string holds placeholders that are filled from the server
                            // and database names registered for the same entry.
                            connectionString = connectionString.Replace("@SQLServerName@", db.SQLServerName);
                            connectionString = connectionString.Replace("@DatabaseName@", db.DatabaseName);
                            found = true;
                            break;
                        }
                    }
                    // The inner break only leaves the database loop, so the outer loop needs its
                    // own exit.
                    if (found)
                    {
                        break;
                    }
                }
            }
            return found;
        }

        internal static class Constants
        {
            public const char BackSlashChar = '\\';
            public static readonly string BackSlash = BackSlashChar.ToString();
        }
        #endregion

        #region internal methods
        /// <summary>
        /// This method will create or check the existance of the requested new node.
        /// For checking the existance of the requested path, it used the CSS.GetNodeFromPath
        /// if doesn't found the node, we will create a new one using CSS.CreateNode. 
        /// </summary>
        /// <param name="structuredElementPath">The node path below the structure root, with node names delimited by the \ sign.</param>
        /// <param name="projectName">the name of the project</param>
        /// <param name="nodeType">The type of node Area or Iteration</param>
        /// <returns>The new node object</returns>
        public NodeInfo AddTreeStructureToProject(string structuredElementPath, string projectName, Node.TreeType nodeType)
        {
            //get path test string
            // e.g.: "\\caseManagementFull\\Area\\boy\\girl\\kid\\Boy\\ADuLT"
            // from: "\Area\boy\girl\kid\Boy\ADuLT"
            NodeInfo result;

            // nodeType.ToString() gives the enum member's name. For project "P" and a member named
            // Area, this yields "\P\Area".
            string structureRoot = Constants.BackSlash + projectName + Constants.BackSlash + nodeType.ToString();
            string uriPath = structureRoot + structuredElementPath;

            try
            {
                result = commonStructureService.GetNodeFromPath(uriPath);
                if (result != null)
                {
                    return result;
                }
            }
            catch (System.ArgumentException ex)
            {
                // Only an invalid-path ArgumentException means the node is missing and should be
                // created; any other ArgumentException is rethrown.
                if (!ex.Message.Contains(Properties.Resources.InvalidPath))
                {
                    throw ex;
                }
            }
            
            // The path must start with a backslash. For "\boy\girl", lastSlash is 4, so nodeName
            // is "girl" and the parent path is "\boy".
            int lastSlash = structuredElementPath.LastIndexOf('\\');
            string nodeName = structuredElementPath.Substring(lastSlash + 1);
            // ParentNodePath = \project name\iteration\nLevelParent
            string parentNodePath;
            // A slash at index 0 means the node sits directly under the structure root. For
            // "\boy", the parent path is empty and parentUriPath becomes the root itself, e.g.
            // "\P\Area".
            if (lastSlash == 0)
            {
                parentNodePath = string.Empty;
            }
            else
            {
                parentNodePath = structuredElementPath.Substring(0, lastSlash);
            }

            string parentUriPath = structureRoot + parentNodePath;
            NodeInfo oParentNode = null;
            try
            {
                oParentNode = commonStructureService.GetNodeFromPath(parentUriPath);
            }
            catch (System.ArgumentException ex)
            {
                if (ex.Message.Contains(Properties.Resources.InvalidPath))
                {
                    oParentNode = null;
                }
                else
                {
                    throw ex;
                }
            }

            // Missing ancestors are created first, from the top down, by recursing on the parent
            // path. The recursion stops at the first ancestor that already exists.
            if (oParentNode == null)
            {
                // recursive call!
                oParentNode = AddTreeStructureToProject(parentNodePath, projectName, nodeType);
            }

            // CreateNode returns only the new node's URI. GetNode fetches the full NodeInfo so the
            // caller gets the same type as on the lookup path.
            string createdNode = commonStructureService.CreateNode(nodeName, oParentNode.Uri);
            return commonStructureService.GetNode(createdNode);
        }

        /// <summary>
        /// This function takes the project name and the tree we will search in, and returns
        /// the nodes of that tree together with the tree's URI.
        /// </summary>
        /// <param name="projectName">The project name.</param>
        /// <param name="nodeIndex">Index to Areas or Iterations structure list.</param>
        /// <param name="nodeUri">an out parameter with the node's URI</param>
        /// <returns>XmlElement object with all the nodes returned.</returns>
        private XmlElement GetStructuredElement(string projectName, Node.TreeType nodeIndex, out string nodeUri)
        {
            // Issue the server call to get all the nodes in the given path 
            ProjectInfo proj = commonStructureService.GetProjectFromName(projectName);
            // List all structures under the current project node 
            NodeInfo[] structures = commonStructureService.ListStructures(proj.Uri);
            //Capturing the URI of the tree
            nodeUri = structures[(int)nodeIndex].Uri;

            // Passing true requests the child nodes along with the root node.
            XmlElement xmlElement = commonStructureService.GetNodesXml(new string[] { nodeUri }, true);
            return xmlElement;
        }

        #endregion

        #region Properties

        /// <summary>
        /// This property will get us the connection string for the WIT DB we are using.
        /// </summary>
        public string WitDBConnectionString
        {
            get
            {
                // An empty string is rejected as well as null.
                if (string.IsNullOrEmpty(witDBConnectionString))
                {
                    throw new NullReferenceException(Properties.Resources.InvalidWitDBConnectionString);
                }
                return witDBConnectionString;
            }
        }

        #endregion
        
	}
}
