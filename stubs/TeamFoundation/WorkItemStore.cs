// Stand-in for Microsoft.TeamFoundation.WorkItemTracking.Client: the work item store of the
// in-memory server (projects made from the process templates in TeamFoundation/, global lists,
// work items with revisions and links, WIQL queries).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Server;

namespace Microsoft.TeamFoundation.WorkItemTracking.Common
{
    // The library imports this namespace; it calls nothing in it.
    internal static class CommonNamespace { }
}

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    /// <summary>What the server keeps of a saved work item.</summary>
    internal class WorkItemData
    {
        public int Id;
        public Project Project;
        public string TypeName;
        public List<Dictionary<string, object>> Revisions = new List<Dictionary<string, object>>();
        public List<Link> Links = new List<Link>();
        public Dictionary<string, DateTime> LongTextAdded = new Dictionary<string, DateTime>();
    }

    public class WorkItemStore
    {
        internal const string GlobalListsNamespace = "http://schemas.microsoft.com/VisualStudio/2005/workitemtracking/globallists";
        internal const string TypeDefNamespace = "http://schemas.microsoft.com/VisualStudio/2005/workitemtracking/typedef";

        private readonly TeamFoundationServer server;
        private readonly CommonStructureService css;
        private readonly ProjectCollection projects = new ProjectCollection();
        private readonly XmlDocument globalLists = new XmlDocument();
        private readonly RegisteredLinkTypeCollection linkTypes = new RegisteredLinkTypeCollection("Fixed in Changeset");
        internal readonly SortedDictionary<int, WorkItemData> Items = new SortedDictionary<int, WorkItemData>();
        private int nextId = 1;

        internal WorkItemStore(TeamFoundationServer server, CommonStructureService css)
        {
            this.server = server;
            this.css = css;
            globalLists.LoadXml("<gl:GLOBALLISTS xmlns:gl=\"" + GlobalListsNamespace + "\" />");
        }

        internal CommonStructureService Css
        {
            get { return css; }
        }

        internal void AddProject(XmlElement definition)
        {
            string name = definition.GetAttribute("name");
            CssNode[] roots = css.AddProject(name);
            Project project = new Project(this, name, roots[0], roots[1]);
            foreach (XmlElement contributor in definition.SelectNodes("contributor"))
            {
                project.Contributors.Add(contributor.GetAttribute("name"));
            }
            XmlDocument template = new XmlDocument();
            template.Load(Path.Combine(TeamFoundationServer.DataFolder, definition.GetAttribute("template") + ".xml"));
            foreach (XmlElement witd in template.DocumentElement.ChildNodes)
            {
                XmlDocument typeDoc = new XmlDocument();
                typeDoc.AppendChild(typeDoc.ImportNode(witd, true));
                project.WorkItemTypes.Add(new WorkItemType(project, typeDoc));
            }
            foreach (XmlElement node in definition.SelectNodes("area|iteration"))
            {
                string uri = (node.Name == "area" ? roots[0] : roots[1]).Uri;
                foreach (string part in node.GetAttribute("path").Split('\\'))
                {
                    CssNode parent = css.Find(uri);
                    CssNode existing = parent.Children.Find(c => c.Name == part);
                    uri = existing != null ? existing.Uri : css.CreateNode(part, uri);
                }
            }
            projects.Add(project);
        }

        public ProjectCollection Projects
        {
            get { return projects; }
        }

        public RegisteredLinkTypeCollection RegisteredLinkTypes
        {
            get { return linkTypes; }
        }

        public WorkItemCollection Query(string wiql)
        {
            return Query(wiql, null);
        }

        public WorkItemCollection Query(string wiql, IDictionary context)
        {
            List<WorkItem> result = new List<WorkItem>();
            foreach (WorkItemData data in new Wiql(wiql, context).Run(Items.Values))
            {
                result.Add(new WorkItem(data));
            }
            return new WorkItemCollection(result);
        }

        public int QueryCount(string wiql)
        {
            return new Wiql(wiql, null).Run(Items.Values).Count;
        }

        public WorkItem GetWorkItem(int id)
        {
            WorkItemData data;
            if (!Items.TryGetValue(id, out data))
            {
                // The real store throws DeniedOrNotExistException with this message; this stub
                // throws a plain ArgumentException, so callers that catch the library's exception
                // type will not catch this one.
                throw new ArgumentException("TF26198: The work item does not exist, or you do not have permission to access it.");
            }
            return new WorkItem(data);
        }

        /// <summary>
        /// The body is empty in this stub, where the real method reloads the client's metadata
        /// cache from the server.
        /// </summary>
        public void RefreshCache()
        {
        }

        /// <summary>
        /// Nothing is synchronized here and the result is fixed at true, unlike the real method,
        /// which brings the client cache up to date with the server.
        /// </summary>
        public bool SyncToCache()
        {
            return true;
        }

        public XmlDocument ExportGlobalLists()
        {
            return (XmlDocument)globalLists.Clone();
        }

        public void ImportGlobalLists(string globalListsXml)
        {
            XmlDocument dom = new XmlDocument();
            dom.LoadXml(globalListsXml);
            ImportGlobalLists(dom.DocumentElement);
        }

        /// <summary>Each list of the document replaces the server's list of that name; other lists stay.</summary>
        public void ImportGlobalLists(XmlElement globalListsElement)
        {
            if (globalListsElement.LocalName != "GLOBALLISTS" || globalListsElement.NamespaceURI != GlobalListsNamespace)
            {
                throw new XmlException("TF26204: The global lists document is not valid: GLOBALLISTS expected.");
            }
            foreach (XmlElement list in globalListsElement.SelectNodes("GLOBALLIST"))
            {
                XmlNode old = FindGlobalList(list.GetAttribute("name"));
                XmlNode imported = globalLists.ImportNode(list, true);
                if (old != null)
                {
                    globalLists.DocumentElement.ReplaceChild(imported, old);
                }
                else
                {
                    globalLists.DocumentElement.AppendChild(imported);
                }
            }
        }

        internal List<string> GetGlobalList(string name)
        {
            List<string> values = new List<string>();
            XmlNode list = FindGlobalList(name);
            if (list != null)
            {
                foreach (XmlElement item in list.SelectNodes("LISTITEM"))
                {
                    values.Add(item.GetAttribute("value"));
                }
            }
            return values;
        }

        private XmlNode FindGlobalList(string name)
        {
            foreach (XmlElement list in globalLists.DocumentElement.SelectNodes("GLOBALLIST"))
            {
                if (list.GetAttribute("name") == name) return list;
            }
            return null;
        }

        /// <summary>Stores a new revision of the item: server fields set, links applied both ways.</summary>
        internal WorkItemData Save(WorkItem item, WorkItemData data, Dictionary<string, object> values, LinkCollection links)
        {
            foreach (Link link in links.Added)
            {
                RelatedLink related = link as RelatedLink;
                if (related != null && !Items.ContainsKey(related.RelatedWorkItemId))
                {
                    throw new ValidationException("TF26194: The link target work item " + related.RelatedWorkItemId + " does not exist.");
                }
            }
            DateTime now = DateTime.Now;
            now = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerMillisecond));
            if (data == null)
            {
                data = new WorkItemData { Id = nextId++, Project = item.Project, TypeName = item.Type.Name };
                Items[data.Id] = data;
                values["System.CreatedDate"] = now;
                // The creator is the local account's user name, not the identity the real server
                // records for the authenticated user.
                values["System.CreatedBy"] = Environment.UserName;
            }
            else
            {
                Dictionary<string, object> previous = data.Revisions[data.Revisions.Count - 1];
                DateTime last = (DateTime)previous["System.ChangedDate"];
                if (now <= last) now = last.AddMilliseconds(10);
                previous["System.RevisedDate"] = now;
            }
            foreach (Link link in links.Removed)
            {
                data.Links.RemoveAll(l => l.SameAs(link));
                RelatedLink related = link as RelatedLink;
                if (related != null && Items.ContainsKey(related.RelatedWorkItemId))
                {
                    Items[related.RelatedWorkItemId].Links.RemoveAll(l => l.SameAs(new RelatedLink(data.Id)));
                }
            }
            foreach (Link link in links.Added)
            {
                data.Links.Add(link.Clone());
                RelatedLink related = link as RelatedLink;
                if (related != null)
                {
                    List<Link> other = Items[related.RelatedWorkItemId].Links;
                    if (!other.Exists(l => l.SameAs(new RelatedLink(data.Id))))
                    {
                        other.Add(new RelatedLink(data.Id) { Comment = related.Comment });
                    }
                }
            }
            values["System.Id"] = data.Id;
            values["System.Rev"] = data.Revisions.Count + 1;
            values["System.ChangedDate"] = now;
            // As with the creator, this stub takes the local account name rather than the server's
            // record of the authenticated user.
            values["System.ChangedBy"] = Environment.UserName;
            values["System.RevisedDate"] = new DateTime(9999, 1, 1);
            values["System.RelatedLinkCount"] = data.Links.FindAll(l => l is RelatedLink).Count;
            values["System.ExternalLinkCount"] = data.Links.FindAll(l => l is ExternalLink).Count;
            data.Revisions.Add(new Dictionary<string, object>(values));
            return data;
        }
    }

    public class ProjectCollection
    {
        private readonly List<Project> projects = new List<Project>();

        internal void Add(Project project)
        {
            projects.Add(project);
        }

        public int Count
        {
            get { return projects.Count; }
        }

        public Project this[int index]
        {
            get { return projects[index]; }
        }

        public Project this[string name]
        {
            get
            {
                Project project = projects.Find(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
                if (project == null)
                {
                    throw new ArgumentException("TF26006: The team project " + name + " does not exist.");
                }
                return project;
            }
        }
    }

    public class Project
    {
        private readonly WorkItemStore store;
        private readonly string name;
        private readonly WorkItemTypeCollection types;
        internal readonly CssNode AreaRoot;
        internal readonly CssNode IterationRoot;
        internal readonly List<string> Contributors = new List<string>();

        internal Project(WorkItemStore store, string name, CssNode areaRoot, CssNode iterationRoot)
        {
            this.store = store;
            this.name = name;
            AreaRoot = areaRoot;
            IterationRoot = iterationRoot;
            types = new WorkItemTypeCollection(this);
        }

        public string Name
        {
            get { return name; }
        }

        public WorkItemStore Store
        {
            get { return store; }
        }

        public WorkItemTypeCollection WorkItemTypes
        {
            get { return types; }
        }

        public NodeCollection AreaRootNodes
        {
            get { return new NodeCollection(AreaRoot.Children); }
        }

        public NodeCollection IterationRootNodes
        {
            get { return new NodeCollection(IterationRoot.Children); }
        }

        /// <summary>Finds a node by its path below the tree's root ("\A\B" or "A\B"); null if there is none.</summary>
        public Node FindNodeInSubTree(string path, Node.TreeType treeType)
        {
            CssNode node = FindNode(path, treeType == Node.TreeType.Area ? AreaRoot : IterationRoot);
            return node == null ? null : new Node(node);
        }

        internal static CssNode FindNode(string path, CssNode root)
        {
            CssNode node = root;
            foreach (string part in path.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                node = node.Children.Find(c => string.Equals(c.Name, part, StringComparison.OrdinalIgnoreCase));
                if (node == null) return null;
            }
            return node;
        }
    }

    public class Node
    {
        public enum TreeType { Area, Iteration }

        private readonly CssNode node;

        internal Node(CssNode node)
        {
            this.node = node;
        }

        public int Id
        {
            get { return node.Id; }
        }

        public string Path
        {
            get { return node.WitPath; }
        }

        public bool HasChildNodes
        {
            get { return node.Children.Count > 0; }
        }

        public NodeCollection ChildNodes
        {
            get { return new NodeCollection(node.Children); }
        }
    }

    public class NodeCollection : IEnumerable
    {
        private readonly List<Node> nodes;

        internal NodeCollection(List<CssNode> nodes)
        {
            this.nodes = nodes.ConvertAll(n => new Node(n));
        }

        public int Count
        {
            get { return nodes.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return nodes.GetEnumerator();
        }
    }

    /// <summary>
    /// This stub gives no indexer, unlike the real WorkItemCollection, which lets callers read an
    /// item by position; here the items can only be enumerated or copied.
    /// </summary>
    public class WorkItemCollection : ICollection
    {
        private readonly List<WorkItem> items;

        internal WorkItemCollection(List<WorkItem> items)
        {
            this.items = items;
        }

        public int Count
        {
            get { return items.Count; }
        }

        public object SyncRoot
        {
            get { return items; }
        }

        public bool IsSynchronized
        {
            get { return false; }
        }

        public void CopyTo(Array array, int index)
        {
            ((ICollection)items).CopyTo(array, index);
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    public enum BaseLinkType { RelatedLink, ExternalLink, Hyperlink }

    public class RegisteredLinkType
    {
        public RegisteredLinkType(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class RegisteredLinkTypeCollection : IEnumerable
    {
        private readonly List<RegisteredLinkType> types = new List<RegisteredLinkType>();

        internal RegisteredLinkTypeCollection(params string[] names)
        {
            foreach (string name in names)
            {
                types.Add(new RegisteredLinkType(name));
            }
        }

        public IEnumerator GetEnumerator()
        {
            return types.GetEnumerator();
        }
    }

    public abstract class Link
    {
        public abstract BaseLinkType BaseType { get; }

        public string Comment { get; set; }

        internal abstract bool SameAs(Link other);

        internal Link Clone()
        {
            return (Link)MemberwiseClone();
        }
    }

    public class RelatedLink : Link
    {
        public RelatedLink(int relatedWorkItemId)
        {
            RelatedWorkItemId = relatedWorkItemId;
        }

        public int RelatedWorkItemId { get; private set; }

        public override BaseLinkType BaseType
        {
            get { return BaseLinkType.RelatedLink; }
        }

        internal override bool SameAs(Link other)
        {
            RelatedLink related = other as RelatedLink;
            return related != null && related.RelatedWorkItemId == RelatedWorkItemId;
        }
    }

    public class ExternalLink : Link
    {
        public ExternalLink(RegisteredLinkType linkType, string artifactUri)
        {
            ArtifactLinkType = linkType;
            LinkedArtifactUri = artifactUri;
        }

        public RegisteredLinkType ArtifactLinkType { get; private set; }

        public string LinkedArtifactUri { get; private set; }

        public override BaseLinkType BaseType
        {
            get { return BaseLinkType.ExternalLink; }
        }

        internal override bool SameAs(Link other)
        {
            ExternalLink external = other as ExternalLink;
            return external != null && external.LinkedArtifactUri == LinkedArtifactUri && external.ArtifactLinkType == ArtifactLinkType;
        }
    }

    /// <summary>The links of a work item object; additions and removals reach the server when it is saved.</summary>
    public class LinkCollection : IEnumerable
    {
        private readonly List<Link> links;
        internal readonly List<Link> Added = new List<Link>();
        internal readonly List<Link> Removed = new List<Link>();

        internal LinkCollection(IEnumerable<Link> saved)
        {
            links = new List<Link>();
            foreach (Link link in saved)
            {
                links.Add(link.Clone());
            }
        }

        internal bool Changed
        {
            get { return Added.Count > 0 || Removed.Count > 0; }
        }

        public int Add(Link link)
        {
            if (links.Exists(l => l.SameAs(link)))
            {
                throw new ValidationException("TF26181: An option with the same target already exists.");
            }
            links.Add(link);
            if (Removed.RemoveAll(l => l.SameAs(link)) == 0)
            {
                Added.Add(link);
            }
            return links.Count - 1;
        }

        public void Remove(Link link)
        {
            if (links.Remove(link) && Added.RemoveAll(l => l.SameAs(link)) == 0)
            {
                Removed.Add(link);
            }
        }

        public IEnumerator GetEnumerator()
        {
            return links.GetEnumerator();
        }
    }

    public class ValidationException : Exception
    {
        public ValidationException(string message) : base(message) { }
    }
}
