// Stand-in for Microsoft.TeamFoundation.Server: the common structure service (areas and
// iterations) and the registration service, over the in-memory server of this folder.
using System;
using System.Collections.Generic;
using System.Xml;

namespace Microsoft.TeamFoundation.Server
{
    public class ProjectInfo
    {
        /// <summary>
        /// Only the URI is kept here; the real ProjectInfo also carries the project's name and
        /// status.
        /// </summary>
        public string Uri { get; internal set; }
    }

    public class NodeInfo
    {
        public string Uri { get; internal set; }
        public string Name { get; internal set; }
        public string Path { get; internal set; }
        public string StructureType { get; internal set; }
        public string ParentUri { get; internal set; }
        public string ProjectUri { get; internal set; }
    }

    /// <summary>
    /// Only six of the service's methods are here; the real interface also lists projects and
    /// renames, moves and deletes nodes.
    /// </summary>
    public interface ICommonStructureService
    {
        ProjectInfo GetProjectFromName(string projectName);
        NodeInfo[] ListStructures(string projectUri);
        XmlElement GetNodesXml(string[] nodeUris, bool childNodes);
        NodeInfo GetNodeFromPath(string nodePath);
        string CreateNode(string nodeName, string parentNodeUri);
        NodeInfo GetNode(string nodeUri);
    }

    /// <summary>A node of an area or iteration tree; the structure roots have no parent.</summary>
    internal class CssNode
    {
        public int Id;
        public string Uri;
        public string Name;
        public string ProjectName;
        public string ProjectUri;
        public bool IsArea;
        public CssNode Parent;
        public List<CssNode> Children = new List<CssNode>();

        public string Path
        {
            get { return Parent == null ? "\\" + ProjectName + "\\" + Name : Parent.Path + "\\" + Name; }
        }

        public string WitPath
        {
            get { return Parent == null ? ProjectName : Parent.WitPath + "\\" + Name; }
        }

        public NodeInfo ToNodeInfo()
        {
            return new NodeInfo
            {
                Uri = Uri, Name = Name, Path = Path, ProjectUri = ProjectUri,
                StructureType = IsArea ? "ProjectModelHierarchy" : "ProjectLifecycle",
                ParentUri = Parent == null ? null : Parent.Uri
            };
        }
    }

    internal class CommonStructureService : ICommonStructureService
    {
        private int nextId = 1;
        private readonly Dictionary<string, ProjectInfo> projects = new Dictionary<string, ProjectInfo>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, CssNode[]> structures = new Dictionary<string, CssNode[]>();
        private readonly Dictionary<string, CssNode> nodesByUri = new Dictionary<string, CssNode>();
        private readonly Dictionary<int, CssNode> nodesById = new Dictionary<int, CssNode>();

        internal CssNode[] AddProject(string name)
        {
            ProjectInfo info = new ProjectInfo { Uri = "vstfs:///Classification/TeamProject/" + Guid.NewGuid() };
            projects[name] = info;
            CssNode[] roots = new CssNode[] { NewNode("Area", name, info.Uri, true, null), NewNode("Iteration", name, info.Uri, false, null) };
            structures[info.Uri] = roots;
            return roots;
        }

        internal CssNode GetById(int id)
        {
            CssNode node;
            return nodesById.TryGetValue(id, out node) ? node : null;
        }

        private CssNode NewNode(string name, string projectName, string projectUri, bool isArea, CssNode parent)
        {
            CssNode node = new CssNode
            {
                Id = nextId++, Uri = "vstfs:///Classification/Node/" + Guid.NewGuid(), Name = name,
                ProjectName = projectName, ProjectUri = projectUri, IsArea = isArea, Parent = parent
            };
            if (parent != null)
            {
                parent.Children.Add(node);
            }
            nodesByUri[node.Uri] = node;
            nodesById[node.Id] = node;
            return node;
        }

        public ProjectInfo GetProjectFromName(string projectName)
        {
            ProjectInfo info;
            if (!projects.TryGetValue(projectName, out info))
            {
                throw new ArgumentException("TF30063: The project " + projectName + " does not exist.");
            }
            return info;
        }

        public NodeInfo[] ListStructures(string projectUri)
        {
            return Array.ConvertAll(structures[projectUri], n => n.ToNodeInfo());
        }

        public XmlElement GetNodesXml(string[] nodeUris, bool childNodes)
        {
            XmlDocument dom = new XmlDocument();
            XmlElement nodes = dom.CreateElement("Nodes");
            dom.AppendChild(nodes);
            foreach (string uri in nodeUris)
            {
                AppendNodeXml(nodes, Find(uri), childNodes);
            }
            return nodes;
        }

        private void AppendNodeXml(XmlElement parent, CssNode node, bool childNodes)
        {
            XmlElement elem = parent.OwnerDocument.CreateElement("Node");
            NodeInfo info = node.ToNodeInfo();
            elem.SetAttribute("NodeID", info.Uri);
            elem.SetAttribute("Name", info.Name);
            elem.SetAttribute("Path", info.Path);
            elem.SetAttribute("ProjectID", info.ProjectUri);
            elem.SetAttribute("StructureType", info.StructureType);
            if (info.ParentUri != null)
            {
                elem.SetAttribute("ParentID", info.ParentUri);
            }
            parent.AppendChild(elem);
            if (childNodes && node.Children.Count > 0)
            {
                XmlElement children = parent.OwnerDocument.CreateElement("Children");
                elem.AppendChild(children);
                foreach (CssNode child in node.Children)
                {
                    AppendNodeXml(children, child, true);
                }
            }
        }

        public NodeInfo GetNodeFromPath(string nodePath)
        {
            foreach (CssNode node in nodesByUri.Values)
            {
                if (string.Equals(node.Path, nodePath.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                {
                    return node.ToNodeInfo();
                }
            }
            throw new ArgumentException("TF200014: The following node does not exist: " + nodePath + ".", "nodePath");
        }

        public string CreateNode(string nodeName, string parentNodeUri)
        {
            CssNode parent = Find(parentNodeUri);
            if (parent.Children.Exists(c => string.Equals(c.Name, nodeName, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException("TF200020: The parent node already has a child node with the following name: " + nodeName + ".");
            }
            return NewNode(nodeName, parent.ProjectName, parent.ProjectUri, parent.IsArea, parent).Uri;
        }

        public NodeInfo GetNode(string nodeUri)
        {
            return Find(nodeUri).ToNodeInfo();
        }

        internal CssNode Find(string uri)
        {
            CssNode node;
            if (uri == null || !nodesByUri.TryGetValue(uri, out node))
            {
                throw new ArgumentException("TF200014: The following node does not exist: " + uri + ".");
            }
            return node;
        }
    }

    public class Database
    {
        public string Name { get; internal set; }
        public string ConnectionString { get; internal set; }
        public string SQLServerName { get; internal set; }
        public string DatabaseName { get; internal set; }
    }

    public class RegistrationEntry
    {
        public string Type { get; internal set; }
        public Database[] Databases { get; internal set; }
    }

    public interface IRegistration
    {
        RegistrationEntry[] GetRegistrationEntries(string toolId);
    }

    internal class Registration : IRegistration
    {
        private readonly RegistrationEntry workItemTracking;

        internal Registration(XmlElement database)
        {
            workItemTracking = new RegistrationEntry
            {
                Type = "WorkItemTracking",
                Databases = new Database[]
                {
                    new Database
                    {
                        Name = database.GetAttribute("name"),
                        ConnectionString = database.GetAttribute("connectionString"),
                        SQLServerName = database.GetAttribute("sqlServer"),
                        DatabaseName = database.GetAttribute("database")
                    }
                }
            };
        }

        public RegistrationEntry[] GetRegistrationEntries(string toolId)
        {
            // Any toolId but WorkItemTracking, an empty one included, gives no entries here; the
            // real service returns every entry for an empty toolId and also has entries for its
            // other tools.
            return toolId == workItemTracking.Type ? new RegistrationEntry[] { workItemTracking } : new RegistrationEntry[0];
        }
    }
}
