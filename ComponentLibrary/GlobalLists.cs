using System;
using System.Xml;
using System.Collections.Generic;

using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace ComponentLibrary
{
    /// <summary>
    /// Hides some of the complications making it difficult to handle global lists
    /// </summary>
    public class GlobalLists
    {
        /// <summary>
        /// dom and root are replaced by every call that reads or writes lists. GetElement and
        /// AddElement always work on the export loaded last.
        /// </summary>
        private Project project;
        private WorkItemStore wis;
        private XmlDocument dom;
        private XmlElement root;

        public GlobalLists(WorkItemStore wis, Project project)
        {
            this.wis = wis;
            this.project = project;
        }

        /// <summary>
        /// Get the teams of a project
        /// </summary>
        /// <param name="projectName"></param>
        /// <returns></returns>
        public List<string> GetTeams(string projectName)
        {
            // The global list name is the resource prefix followed by the project name, as in
            // every list method here. A list that does not exist yet gives an empty result.
            return GetList(Properties.Resources.TeamsPrefix + projectName);
        }

        /// <summary>
        /// Get the Area Path belonging to the project the GlobalLists instance will work on.
        /// </summary>
        /// <returns></returns>
        public List<string> GetAreaPaths()
        {
            int level = 0;
            List<string> areaPathList = new List<string>();
            // Paths come out depth first: each root node is listed directly before all of its
            // descendants.
            foreach (Node areaPathNode in project.AreaRootNodes)
            {
                areaPathList.Add(areaPathNode.Path);
                if (areaPathNode.HasChildNodes)
                {
                    GetChildAreaPathNodes(areaPathNode, ref areaPathList, level += 1);
                }
            }
            return areaPathList;
        }

        /// <summary>
        /// Help function that adds all children of a specified node to a list. It will also call new instances for all children of all children.. and so on.
        /// </summary>
        /// <param name="areaPathNode">The parent Node to find children for</param>
        /// <param name="areaPathList">The reference to list that the found children will be added to</param>
        /// <param name="level">The level of depth represented in the child nodes. A non-child rootnode level is 0.</param>
        private void GetChildAreaPathNodes(Node areaPathNode, ref List<string> areaPathList, int level)
        {
            // Each child is added before its own subtree, which keeps the depth-first order
            // GetAreaPaths produces.
            foreach (Node node in areaPathNode.ChildNodes)
            {
                areaPathList.Add(node.Path);
                if (node.HasChildNodes)
                {
                    GetChildAreaPathNodes(node, ref areaPathList, level += 1);
                }
            }
        }

        /// <summary>
        /// Get the Iteration Path belonging to the project the GlobalLists instance will work on.
        /// </summary>
        /// <returns></returns>
        public List<string> GetIterationPaths()
        {
            int level = 0;
            List<string> iterationPathList = new List<string>();
            // Same depth-first order as GetAreaPaths, built from the iteration tree.
            foreach (Node iterationPathNode in project.IterationRootNodes)
            {
                iterationPathList.Add(iterationPathNode.Path);
                if (iterationPathNode.HasChildNodes)
                {
                    GetChildIterationPaths(iterationPathNode, ref iterationPathList, level += 1);
                }
            }
            return iterationPathList;
        }

        /// <summary>
        /// Help function that adds all children of a specified node to a list. It will also call new instances for all children of all children.. and so on.
        /// </summary>
        /// <param name="iterationPathNode">The parent Node to find children for</param>
        /// <param name="iterationPathList">The reference to list that the found children will be added to</param>
        /// <param name="level">The level of depth represented in the child nodes. A non-child rootnode level is 0.</param>
        private void GetChildIterationPaths(Node iterationPathNode, ref List<string> iterationPathList, int level)
        {
            foreach (Node node in iterationPathNode.ChildNodes)
            {
                iterationPathList.Add(node.Path);
                if (node.HasChildNodes)
                {
                    GetChildIterationPaths(node, ref iterationPathList, level += 1);
                }
            }
        }

        /// <summary>
        /// Check whether the specified area path string matches any of the found areapaths of the current project.
        /// </summary>
        /// <param name="areaPathToFind"></param>
        /// <returns></returns>
        public bool IsExistingAreaPath(string areaPathToFind)
        {
            // The tree is read again on every call; nothing is cached between calls.
            List<string> availableAreaPaths = GetAreaPaths();
            // The comparison ignores case, using the invariant culture. Find returns null when
            // nothing matches. Because of IsNullOrEmpty, a match on an empty path is also reported
            // as not existing.
            if (string.IsNullOrEmpty(availableAreaPaths.Find(delegate(string areaPath) { return String.Compare(areaPathToFind, areaPath, StringComparison.InvariantCultureIgnoreCase) == 0; })))
            {
                return false;
            }
            return true;
        }

        public List<string> GetEnvironments(string projectName)
        {
            return GetList(Properties.Resources.EnvironmentsPrefix + projectName);
        }

        public List<string> GetSettings(string projectName)
        {
            return GetList(Properties.Resources.SettingsPrefix + projectName);
        }

        private List<string> GetList(string listName)
        {
            // Every read exports all global lists from the store again, so the result reflects the
            // server at the time of the call.
            dom = wis.ExportGlobalLists();
            root = dom.DocumentElement;

            // A missing list gives a null element, which GetValues turns into an empty list.
            return GetValues(GetElement(listName));
        }

        public void AddSetting(string projectName, string setting)
        {
            AddNode(Properties.Resources.SettingsPrefix + projectName, setting, true);
        }

        public void DeleteSetting(string projectName, string setting)
        {
            DeleteNode(Properties.Resources.SettingsPrefix + projectName, setting);
        }

        public void AddTeam(string projectName, string teamName)
        {
            // The value is written to the global list first, and only then are the work item types
            // pointed at that list. UpdateWorkItem reports failure only through its return value,
            // which is not looked at here, so the add stands even when a type could not be
            // updated.
            AddNode(Properties.Resources.TeamsPrefix + projectName, teamName, true);
            UpdateWorkItemForTeamAllowedValues(projectName);
        }

        public void UpdateWorkItemForEnvironmentAllowedValues(string projectName)
        {

            UpdateWorkItem(Properties.Resources.SprintBacklogItem, Properties.Resources.Environment, Properties.Resources.EnvironmentsPrefix + projectName);
        }

        public void UpdateWorkItemForTeamAllowedValues(string projectName)
        {

            // The product backlog and retrospective types each have a Team field, and both are
            // bound to the same team list.
            UpdateWorkItem(Properties.Resources.ProductBacklogItem, Properties.Resources.Team, Properties.Resources.TeamsPrefix + projectName);
            UpdateWorkItem(Properties.Resources.SprintRetrospectiveItem, Properties.Resources.Team, Properties.Resources.TeamsPrefix + projectName);
        }

        public void DeleteTeam(string projectName, string teamName)
        {
            DeleteNode(Properties.Resources.TeamsPrefix + projectName, teamName);
        }

        public void ChangeTeamName(string projectName, string oldTeamName, string newTeamName)
        {
            // Only the first item whose value matches exactly, case included, is renamed.
            ChangeNodeName(Properties.Resources.TeamsPrefix + projectName, oldTeamName, newTeamName);
        }

        public void AddEnvironment(string projectName, string environmentName)
        {
            AddNode(Properties.Resources.EnvironmentsPrefix + projectName, environmentName, true);
            UpdateWorkItemForEnvironmentAllowedValues(projectName);
        }

        public void DeleteEnvironment(string projectName, string environmentName)
        {
            DeleteNode(Properties.Resources.EnvironmentsPrefix + projectName, environmentName);
        }

        public void ChangeEnvironmentName(string projectName, string oldEnvironmentName, string newEnvironmentName)
        {
            ChangeNodeName(Properties.Resources.EnvironmentsPrefix + projectName, oldEnvironmentName, newEnvironmentName);
        }

        /// <summary>
        /// Points the ALLOWEDVALUES of the named field in the given work item type at the global
        /// list listName, then imports the changed type. Returns false when the field has no
        /// ALLOWEDVALUES element or when any step throws. That includes an import warning, which
        /// WorkItemTypesImportHandler turns into an exception.
        /// </summary>
        public bool UpdateWorkItem(string workItemName, string fieldName, string listName)
        {
            try
            {
                XmlDocument exportedWIT = RetrieveExportedWIT(workItemName);
                // The witd prefix is bound in ExtractGlobalListNameNode. The elements below WITD
                // are matched without a namespace.
                XmlNodeList nodes = ExtractGlobalListNameNode(exportedWIT, "/witd:WITD/WORKITEMTYPE/FIELDS/FIELD[@name=\"" + fieldName + "\"]/ALLOWEDVALUES");

                if (nodes.Count > 0)
                {
                    // Only the first match is rewritten, and its whole content is replaced. Any
                    // values listed directly inside ALLOWEDVALUES are dropped in favour of the
                    // single list reference.
                    UpdateExportedGlobalListName(nodes, listName);
                    ImportUpdatedWIT(exportedWIT);
                }
                else return false;

            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Add team/environment/setting to the project's global lists. The 
        /// global list is created if it doesn't exist yet.
        /// </summary>
        /// <param name="listName">The name of the global list</param>
        /// <param name="name">The new value to add</param>
        /// <param name="setListItemValue">Whether the value is added as a list item</param>
        private void AddNode(string listName, string name, bool setListItemValue)
        {
            // Works on a fresh export, so the import below carries the store's current lists plus
            // this one change.
            dom = wis.ExportGlobalLists();
            root = dom.DocumentElement;

            // Fetch the list or create it if it doesn't exist
            XmlElement elem = GetElement(listName);
            if (elem == null)
            {
                // AddElement appends to the root of this same export, so the new list goes out
                // with the import below.
                elem = AddElement(listName);
            }

            // With false, only the existence of the list is ensured and no item is added.
            if (setListItemValue == true)
            {
                // Add listitem to list
                XmlElement listItem = dom.CreateElement("LISTITEM");
                // There is no duplicate check: a value that is already present gets a second
                // LISTITEM.
                listItem.SetAttribute("value", name);
                elem.AppendChild(listItem);
            }

            wis.ImportGlobalLists(root.OuterXml);
        }

        /// <summary>
        /// Delete the team/environment/setting name from the project's global list.
        /// </summary>
        /// <param name="listName">The name of the global list</param>
        /// <param name="name">The value that should be removed</param>
        private void DeleteNode(string listName, string name)
        {
            dom = wis.ExportGlobalLists();
            root = dom.DocumentElement;

            // Find the value and remove it
            XmlElement elem = GetElement(listName);
            // A missing list leaves elem null. RemoveChild then does nothing, and the unchanged
            // export is imported again.
            RemoveChild(elem, name);

            // If there are no values left, remove the whole global list element
            if (elem != null && elem.ChildNodes.Count == 0)
            {
                elem.ParentNode.RemoveChild(elem);
            }

            try
            {
                // Import global lists into the store
                wis.ImportGlobalLists(root);
            }
            catch (Exception x)
            {
                string message = x.Message;
                throw;
            }
        }

        /// <summary>
        /// Change the name of a team/environment/setting.
        /// </summary>
        /// <param name="listName">The name of the global list</param>
        /// <param name="oldName">The value to change</param>
        /// <param name="newName">The new value</param>
        private void ChangeNodeName(string listName, string oldName, string newName)
        {
            dom = wis.ExportGlobalLists();
            root = dom.DocumentElement;
            // A missing list or a missing old value leaves the export unchanged, and it is still
            // imported.
            ChangeValue(GetElement(listName), oldName, newName);
            wis.ImportGlobalLists(root);
        }

        /// <summary>
        /// Get the global list element with the specified name
        /// </summary>
        /// <returns></returns>
        private XmlElement GetElement(string name)
        {
            // The root GLOBALLISTS element is in the globallists namespace, which needs a prefix
            // in XPath. The GLOBALLIST children are matched without a prefix, so they are expected
            // to be unqualified. Returns null when no list has that name.
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(root.OwnerDocument.NameTable);
            nsmgr.AddNamespace("gl", "http://schemas.microsoft.com/VisualStudio/2005/workitemtracking/globallists");
            XmlNode node = root.OwnerDocument.SelectSingleNode(@"/gl:GLOBALLISTS/GLOBALLIST[@name=""" + name + @"""]", nsmgr);
            return node as XmlElement;
        }

        private XmlElement AddElement(string name)
        {
            // Created without a namespace, matching the unqualified GLOBALLIST elements that
            // GetElement looks for.
            XmlElement listElem = dom.CreateElement("GLOBALLIST");
            listElem.SetAttribute("name", name);
            root.AppendChild(listElem);
            return listElem;
        }

        /// <summary>
        /// Helper to get the values of a global list
        /// </summary>
        /// <param name="elem"></param>
        /// <returns></returns>
        private List<string> GetValues(XmlElement elem)
        {
            List<string> values = new List<string>();

            // Add all values found in the XmlDocument
            if (elem != null)
            {
                // Each child's value attribute is taken as it is; an item without one contributes
                // an empty string.
                foreach (XmlElement child in elem.ChildNodes)
                {
                    values.Add(child.GetAttribute("value"));
                }
            }

            return values;
        }

        /// <summary>
        /// Helper to change a value of a global list
        /// </summary>
        /// <param name="elem"></param>
        /// <param name="oldValue"></param>
        /// <param name="newValue"></param>
        private void ChangeValue(XmlElement elem, string oldValue, string newValue)
        {
            // Set the new value on the item with the specified old value
            if (elem != null)
            {
                foreach (XmlElement child in elem.ChildNodes)
                {
                    if (child.GetAttribute("value") == oldValue)
                    {
                        child.SetAttribute("value", newValue);
                        // Stopping at the first match means any duplicates keep their old value.
                        return;
                    }
                }
            }

        }

        /// <summary>
        /// Remove a value from the XmlDocument (the Team Project is not affected, as this method is a part of that 
        /// synchronizing process)
        /// </summary>
        /// <param name="elem"></param>
        /// <param name="value"></param>
        private void RemoveChild(XmlElement elem, string value)
        {

            if (elem != null)
            {
                foreach (XmlElement child in elem.ChildNodes)
                {
                    if (child.GetAttribute("value") == value)
                    {
                        elem.RemoveChild(child);
                        // Returning right after the removal stops the loop from advancing over a
                        // ChildNodes list it has just changed. Only the first matching item is
                        // removed.
                        return;
                    }
                }
            }

        }

        private void ImportUpdatedWIT(XmlDocument exportedWIT)
        {
            // The handler throws on every import event, warnings included, so any reported problem
            // makes UpdateWorkItem return false.
            project.WorkItemTypes.ImportEventHandler += new ImportEventHandler(WorkItemTypesImportHandler);
            try
            {
                project.WorkItemTypes.Import(exportedWIT.OuterXml);
            }
            finally
            {
                // Removing with a new delegate instance works because delegates for the same
                // method on the same object compare equal. Doing it in finally stops handlers from
                // piling up across calls, even when the import throws.
                project.WorkItemTypes.ImportEventHandler -= new ImportEventHandler(WorkItemTypesImportHandler);
            }
        }

        private void UpdateExportedGlobalListName(XmlNodeList nodes, string listName)
        {
            // For listName "X", the first ALLOWEDVALUES element ends up holding only <GLOBALLIST
            // name="X" />.
            nodes[0].InnerXml = string.Format("<GLOBALLIST name=\"{0}\" />", listName);
        }

        private XmlNodeList ExtractGlobalListNameNode(XmlDocument exportedWIT, string xPathQuery)
        {
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(exportedWIT.NameTable);
            nsmgr.AddNamespace("witd", "http://schemas.microsoft.com/VisualStudio/2005/workitemtracking/typedef");
            return exportedWIT.SelectNodes(xPathQuery, nsmgr);
        }

        private XmlDocument RetrieveExportedWIT(string wit)
        {
            // The type is looked up through the store by project name, not through the project
            // field. Any lookup failure reaches the catch in UpdateWorkItem and becomes false.
            WorkItemType workItemType = wis.Projects[project.Name].WorkItemTypes[wit];
            return workItemType.Export(true);
        }

        private void WorkItemTypesImportHandler(object sender, ImportEventArgs e)
        {
            // Errors and warnings alike become an exception; the prefix says which one it was.
            throw new Exception((e.Severity == ImportSeverity.Error ? "Error: " : "Warning: ") + e.Message);
        }
    }
}
