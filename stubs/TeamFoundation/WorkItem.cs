// Stand-in for Microsoft.TeamFoundation.WorkItemTracking.Client: work item types read from TFS
// work item type definitions (WITD XML), work items, their fields, revisions and validation.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Microsoft.TeamFoundation.Server;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    /// <summary>
    /// Models work item types loaded from WITD XML, with a fixed set of system fields merged in,
    /// and work items whose field values live in one dictionary. SetValue converts the values,
    /// tracks invalid ones and keeps area and iteration paths and ids in step. Save checks every
    /// field's status before handing the values to the store. FieldType has fewer members than the
    /// library's enum, so a WITD field of type Boolean or GUID makes Enum.Parse throw here.
    /// </summary>
    public enum FieldType { String, Integer, DateTime, PlainText, Html, TreePath, History, Double }

    public enum FieldStatus { Valid, InvalidEmpty, InvalidListValue, InvalidType, InvalidPath }

    public enum ImportSeverity { Error, Warning }

    public class ImportEventArgs : EventArgs
    {
        public ImportEventArgs(ImportSeverity severity, string message)
        {
            Severity = severity;
            Message = message;
        }

        public ImportSeverity Severity { get; private set; }

        public string Message { get; private set; }
    }

    public delegate void ImportEventHandler(object sender, ImportEventArgs e);

    public class WorkItemTypeCollection : IEnumerable
    {
        private readonly Project project;
        private readonly List<WorkItemType> types = new List<WorkItemType>();

        public event ImportEventHandler ImportEventHandler;

        internal WorkItemTypeCollection(Project project)
        {
            this.project = project;
        }

        internal void Add(WorkItemType type)
        {
            types.Add(type);
        }

        public int Count
        {
            get { return types.Count; }
        }

        public WorkItemType this[int index]
        {
            get { return types[index]; }
        }

        public WorkItemType this[string name]
        {
            get
            {
                WorkItemType type = types.Find(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
                if (type == null)
                {
                    throw new ArgumentException("TF26007: The work item type " + name + " does not exist.");
                }
                return type;
            }
        }

        public bool Contains(string name)
        {
            return types.Exists(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Imports a WITD that redefines the type of that name.</summary>
        public void Import(string witdXml)
        {
            XmlDocument witd = new XmlDocument();
            witd.LoadXml(witdXml);
            XmlElement typeElem = witd.DocumentElement.SelectSingleNode("WORKITEMTYPE") as XmlElement;
            if (witd.DocumentElement.NamespaceURI != WorkItemStore.TypeDefNamespace || typeElem == null || !Contains(typeElem.GetAttribute("name")))
            {
                const string message = "TF26177: The work item type definition is not valid: WITD with the WORKITEMTYPE of a type of the project expected.";
                if (ImportEventHandler != null)
                {
                    ImportEventHandler(this, new ImportEventArgs(ImportSeverity.Error, message));
                }
                throw new XmlException(message);
            }
            this[typeElem.GetAttribute("name")].Load(witd);
        }

        public IEnumerator GetEnumerator()
        {
            return types.GetEnumerator();
        }
    }

    public class WorkItemType
    {
        private readonly Project project;
        private XmlDocument witd;
        private string name;
        private FieldDefinitionCollection fieldDefinitions;
        internal List<string> States;

        // The fields every type has, whether or not its definition names them: reference name, name, type, editable.
        private static readonly string[,] systemFields = new string[,]
        {
            { "System.Id", "ID", "Integer", "" },
            { "System.Rev", "Rev", "Integer", "" },
            { "System.Title", "Title", "String", "e" },
            { "System.State", "State", "String", "e" },
            { "System.Reason", "Reason", "String", "e" },
            { "System.AssignedTo", "Assigned To", "String", "e" },
            { "System.Description", "Description", "PlainText", "e" },
            { "System.History", "History", "History", "e" },
            { "System.AreaPath", "Area Path", "TreePath", "e" },
            { "System.IterationPath", "Iteration Path", "TreePath", "e" },
            { "System.AreaId", "AreaID", "Integer", "e" },
            { "System.IterationId", "IterationID", "Integer", "e" },
            { "System.NodeName", "Node Name", "String", "" },
            { "System.WorkItemType", "Work Item Type", "String", "" },
            { "System.TeamProject", "Team Project", "String", "" },
            { "System.CreatedDate", "Created Date", "DateTime", "" },
            { "System.CreatedBy", "Created By", "String", "" },
            { "System.ChangedDate", "Changed Date", "DateTime", "" },
            { "System.ChangedBy", "Changed By", "String", "" },
            { "System.RevisedDate", "Revised Date", "DateTime", "" },
            { "System.RelatedLinkCount", "RelatedLinkCount", "Integer", "" },
            { "System.ExternalLinkCount", "ExternalLinkCount", "Integer", "" },
        };

        internal WorkItemType(Project project, XmlDocument witd)
        {
            this.project = project;
            Load(witd);
        }

        internal void Load(XmlDocument definition)
        {
            XmlElement typeElem = (XmlElement)definition.DocumentElement.SelectSingleNode("WORKITEMTYPE");
            List<FieldDefinition> defs = new List<FieldDefinition>();
            for (int i = 0; i < systemFields.GetLength(0); i++)
            {
                defs.Add(new FieldDefinition(this, systemFields[i, 0], systemFields[i, 1], systemFields[i, 2], systemFields[i, 3] == "e", null));
            }
            foreach (XmlElement field in typeElem.SelectNodes("FIELDS/FIELD"))
            {
                string refname = field.GetAttribute("refname");
                FieldDefinition def = new FieldDefinition(this, refname, field.GetAttribute("name"), field.GetAttribute("type"), true, field);
                int index = defs.FindIndex(d => d.ReferenceName == refname);
                if (index >= 0)
                {
                    def.Editable = defs[index].Editable;
                    defs[index] = def;
                }
                else
                {
                    defs.Add(def);
                }
            }
            States = new List<string>();
            foreach (XmlElement state in typeElem.SelectNodes("WORKFLOW/STATES/STATE"))
            {
                States.Add(state.GetAttribute("value"));
            }
            witd = definition;
            name = typeElem.GetAttribute("name");
            fieldDefinitions = new FieldDefinitionCollection(defs);
        }

        public string Name
        {
            get { return name; }
        }

        public Project Project
        {
            get { return project; }
        }

        public FieldDefinitionCollection FieldDefinitions
        {
            get { return fieldDefinitions; }
        }

        public WorkItem NewWorkItem()
        {
            return new WorkItem(this);
        }

        public XmlDocument Export(bool includeGlobalListsFlag)
        {
            // includeGlobalListsFlag is ignored and the definition is cloned as it was loaded,
            // whereas the library adds the referenced global lists to the exported document when
            // the flag is true.
            return (XmlDocument)witd.Clone();
        }
    }

    public class FieldDefinition
    {
        private readonly WorkItemType type;
        private readonly XmlElement element;

        internal FieldDefinition(WorkItemType type, string referenceName, string name, string fieldType, bool editable, XmlElement element)
        {
            this.type = type;
            this.element = element;
            ReferenceName = referenceName;
            Name = name;
            FieldType = (FieldType)Enum.Parse(typeof(FieldType), fieldType, true);
            Editable = editable;
        }

        public string Name { get; private set; }

        public string ReferenceName { get; private set; }

        public FieldType FieldType { get; private set; }

        internal bool Editable { get; set; }

        internal bool Required
        {
            get { return ReferenceName == "System.Title" || (element != null && element.SelectSingleNode("REQUIRED") != null); }
        }

        /// <summary>The allowed values: the workflow's states, or LISTITEMs, GLOBALLISTs and the [Project]\Contributors group.</summary>
        public AllowedValuesCollection AllowedValues
        {
            get
            {
                List<string> values = new List<string>();
                if (ReferenceName == "System.State")
                {
                    values.AddRange(type.States);
                }
                else if (element != null)
                {
                    foreach (XmlElement item in element.SelectNodes("ALLOWEDVALUES/*"))
                    {
                        string value = item.GetAttribute(item.Name == "GLOBALLIST" ? "name" : "value");
                        if (item.Name == "GLOBALLIST")
                        {
                            values.AddRange(type.Project.Store.GetGlobalList(value));
                        }
                        else if (string.Equals(value, "[Project]\\Contributors", StringComparison.OrdinalIgnoreCase))
                        {
                            values.AddRange(type.Project.Contributors);
                        }
                        else if (!value.StartsWith("["))
                        {
                            values.Add(value);
                        }
                    }
                }
                return new AllowedValuesCollection(values);
            }
        }
    }

    public class FieldDefinitionCollection : IEnumerable
    {
        private readonly List<FieldDefinition> defs;

        internal FieldDefinitionCollection(List<FieldDefinition> defs)
        {
            this.defs = defs;
        }

        public FieldDefinition this[string name]
        {
            get
            {
                FieldDefinition def = Find(name);
                if (def == null)
                {
                    throw new ArgumentException("TF26027: The field " + name + " does not exist.");
                }
                return def;
            }
        }

        public bool Contains(string name)
        {
            return Find(name) != null;
        }

        internal FieldDefinition Find(string name)
        {
            return defs.Find(d => string.Equals(d.ReferenceName, name, StringComparison.OrdinalIgnoreCase))
                ?? defs.Find(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerator GetEnumerator()
        {
            return defs.GetEnumerator();
        }
    }

    public class AllowedValuesCollection : IEnumerable
    {
        private readonly List<string> values;

        internal AllowedValuesCollection(List<string> values)
        {
            this.values = values;
        }

        public int Count
        {
            get { return values.Count; }
        }

        public bool Contains(string value)
        {
            return values.Contains(value);
        }

        public IEnumerator GetEnumerator()
        {
            return values.GetEnumerator();
        }
    }

    public class WorkItem
    {
        private readonly WorkItemType type;
        private WorkItemData data;
        private readonly Dictionary<string, object> values;
        private readonly HashSet<string> badValues = new HashSet<string>();
        private LinkCollection links;
        private bool dirty;

        public WorkItem(WorkItemType type)
        {
            this.type = type;
            values = new Dictionary<string, object>();
            links = new LinkCollection(new Link[0]);
            values["System.State"] = type.States.Count > 0 ? type.States[0] : null;
            values["System.Reason"] = "New";
            values["System.WorkItemType"] = type.Name;
            values["System.TeamProject"] = type.Project.Name;
            SetNode("System.AreaId", type.Project.AreaRoot.Id);
            SetNode("System.IterationId", type.Project.IterationRoot.Id);
        }

        internal WorkItem(WorkItemData data)
        {
            this.data = data;
            type = data.Project.WorkItemTypes[data.TypeName];
            values = new Dictionary<string, object>(data.Revisions[data.Revisions.Count - 1]);
            values["System.History"] = null;
            links = new LinkCollection(data.Links);
        }

        public int Id
        {
            get { return data == null ? 0 : data.Id; }
        }

        public int Revision
        {
            get { return data == null ? 0 : data.Revisions.Count; }
        }

        public WorkItemType Type
        {
            get { return type; }
        }

        public Project Project
        {
            get { return type.Project; }
        }

        public WorkItemStore Store
        {
            get { return type.Project.Store; }
        }

        public FieldCollection Fields
        {
            get { return new FieldCollection(this, values); }
        }

        public LinkCollection Links
        {
            get { return links; }
        }

        public RevisionCollection Revisions
        {
            get { return new RevisionCollection(this, data == null ? new List<Dictionary<string, object>>() : data.Revisions); }
        }

        public string Title
        {
            get { return (string)Fields["System.Title"].Value; }
            set { Fields["System.Title"].Value = value; }
        }

        public string State
        {
            get { return (string)Fields["System.State"].Value; }
            set { Fields["System.State"].Value = value; }
        }

        public string Description
        {
            get { return (string)Fields["System.Description"].Value; }
            set { Fields["System.Description"].Value = value; }
        }

        public string History
        {
            get { return (string)Fields["System.History"].Value; }
            set { Fields["System.History"].Value = value; }
        }

        public string AreaPath
        {
            get { return (string)Fields["System.AreaPath"].Value; }
            set { Fields["System.AreaPath"].Value = value; }
        }

        public string IterationPath
        {
            get { return (string)Fields["System.IterationPath"].Value; }
            set { Fields["System.IterationPath"].Value = value; }
        }

        public int AreaId
        {
            get { return (int)Fields["System.AreaId"].Value; }
            set { Fields["System.AreaId"].Value = value; }
        }

        public int IterationId
        {
            get { return (int)Fields["System.IterationId"].Value; }
            set { Fields["System.IterationId"].Value = value; }
        }

        internal FieldStatus GetStatus(FieldDefinition def)
        {
            if (badValues.Contains(def.ReferenceName))
            {
                return def.FieldType == FieldType.TreePath || def.ReferenceName.EndsWith("Id") ? FieldStatus.InvalidPath : FieldStatus.InvalidType;
            }
            object value;
            values.TryGetValue(def.ReferenceName, out value);
            if (value == null)
            {
                return def.Required ? FieldStatus.InvalidEmpty : FieldStatus.Valid;
            }
            AllowedValuesCollection allowed = def.AllowedValues;
            return allowed.Count > 0 && !allowed.Contains(Convert.ToString(value, CultureInfo.InvariantCulture)) ? FieldStatus.InvalidListValue : FieldStatus.Valid;
        }

        /// <summary>Sets a field as TFS does: a string is converted to the field's type, "" to null.</summary>
        internal void SetValue(FieldDefinition def, object value)
        {
            string name = def.ReferenceName;
            badValues.Remove(name);
            dirty = true;
            if (value is string && ((string)value).Length == 0)
            {
                value = null;
            }
            try
            {
                if (value != null)
                {
                    switch (def.FieldType)
                    {
                        case FieldType.Integer: value = Convert.ToInt32(value, CultureInfo.InvariantCulture); break;
                        case FieldType.Double: value = Convert.ToDouble(value, CultureInfo.InvariantCulture); break;
                        case FieldType.DateTime: value = Convert.ToDateTime(value, CultureInfo.InvariantCulture); break;
                        default: value = Convert.ToString(value, CultureInfo.InvariantCulture); break;
                    }
                }
            }
            catch (Exception)
            {
                badValues.Add(name);
            }
            values[name] = value;
            if (!badValues.Contains(name))
            {
                if (name == "System.AreaId" || name == "System.IterationId")
                {
                    SetNode(name, value);
                }
                else if (name == "System.AreaPath" || name == "System.IterationPath")
                {
                    bool area = name == "System.AreaPath";
                    string path = (string)value ?? "";
                    CssNode root = area ? type.Project.AreaRoot : type.Project.IterationRoot;
                    CssNode node = path.StartsWith(root.WitPath, StringComparison.OrdinalIgnoreCase)
                        ? Project.FindNode(path.Substring(root.WitPath.Length), root) : null;
                    SetNode(area ? "System.AreaId" : "System.IterationId", node == null ? (object)null : node.Id);
                }
            }
        }

        private void SetNode(string idField, object id)
        {
            bool area = idField == "System.AreaId";
            CssNode node = id == null ? null : type.Project.Store.Css.GetById((int)id);
            string pathField = area ? "System.AreaPath" : "System.IterationPath";
            values[idField] = id;
            if (node == null || node.IsArea != area || node.ProjectName != type.Project.Name)
            {
                badValues.Add(idField);
                return;
            }
            badValues.Remove(idField);
            badValues.Remove(pathField);
            values[pathField] = node.WitPath;
            if (area)
            {
                values["System.NodeName"] = node.Name;
            }
        }

        public void Save()
        {
            foreach (Field field in Fields)
            {
                if (field.Status != FieldStatus.Valid)
                {
                    throw new ValidationException("TF20012: Field \"" + field.Name + "\" contains a value that is not valid (" + field.Status + ").");
                }
            }
            if (data != null && !dirty && !links.Changed)
            {
                return;
            }
            data = type.Project.Store.Save(this, data, values, links);
            values["System.History"] = null;
            links = new LinkCollection(data.Links);
            dirty = false;
        }

        /// <summary>A new, unsaved item of the same type with the same editable field values.</summary>
        public WorkItem Copy()
        {
            WorkItem copy = new WorkItem(type);
            foreach (FieldDefinition def in type.FieldDefinitions)
            {
                if (def.Editable && def.ReferenceName != "System.History" && values.ContainsKey(def.ReferenceName))
                {
                    copy.SetValue(def, values[def.ReferenceName]);
                }
            }
            return copy;
        }
    }

    public class Field
    {
        private readonly FieldDefinition def;
        private readonly WorkItem item;
        private readonly Dictionary<string, object> values;

        internal Field(FieldDefinition def, WorkItem item, Dictionary<string, object> values)
        {
            this.def = def;
            this.item = item;
            this.values = values;
        }

        public string Name
        {
            get { return def.Name; }
        }

        public string ReferenceName
        {
            get { return def.ReferenceName; }
        }

        public FieldDefinition FieldDefinition
        {
            get { return def; }
        }

        /// <summary>Editable on a work item; a revision's fields are read only.</summary>
        public bool IsEditable
        {
            get { return item != null && def.Editable; }
        }

        public object Value
        {
            get
            {
                object value;
                values.TryGetValue(def.ReferenceName, out value);
                return value;
            }
            set
            {
                if (item == null)
                {
                    throw new InvalidOperationException("TF26145: A revision's fields can't be changed.");
                }
                item.SetValue(def, value);
            }
        }

        public FieldStatus Status
        {
            get { return item == null ? FieldStatus.Valid : item.GetStatus(def); }
        }

        public AllowedValuesCollection AllowedValues
        {
            get { return def.AllowedValues; }
        }
    }

    public class FieldCollection : IEnumerable
    {
        private readonly WorkItem item;
        private readonly Dictionary<string, object> values;
        private readonly FieldDefinitionCollection defs;

        internal FieldCollection(WorkItem item, Dictionary<string, object> values)
            : this(item, values, item.Type.FieldDefinitions)
        {
        }

        internal FieldCollection(WorkItem item, Dictionary<string, object> values, FieldDefinitionCollection defs)
        {
            this.item = item;
            this.values = values;
            this.defs = defs;
        }

        public Field this[string name]
        {
            get { return new Field(defs[name], item, values); }
        }

        public bool Contains(string name)
        {
            return defs.Contains(name);
        }

        public IEnumerator GetEnumerator()
        {
            foreach (FieldDefinition def in defs)
            {
                yield return new Field(def, item, values);
            }
        }
    }

    public class Revision
    {
        private readonly WorkItem item;
        private readonly Dictionary<string, object> values;

        internal Revision(WorkItem item, Dictionary<string, object> values)
        {
            this.item = item;
            this.values = values;
        }

        public WorkItem WorkItem
        {
            get { return item; }
        }

        public FieldCollection Fields
        {
            get { return new FieldCollection(null, values, item.Type.FieldDefinitions); }
        }
    }

    public class RevisionCollection : IEnumerable
    {
        private readonly List<Revision> revisions;

        internal RevisionCollection(WorkItem item, List<Dictionary<string, object>> saved)
        {
            revisions = saved.ConvertAll(values => new Revision(item, values));
        }

        public int Count
        {
            get { return revisions.Count; }
        }

        public Revision this[int index]
        {
            get { return revisions[index]; }
        }

        public IEnumerator GetEnumerator()
        {
            return revisions.GetEnumerator();
        }
    }
}
