using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Common;
using System.Reflection;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Data;
using ComponentLibrary.Properties;

namespace ComponentLibrary
{
    /// <summary>
    /// Team project with support for exporting and importing work items.
    /// </summary>
    public class TeamProjectEx : TeamProject
    {
        /// <summary>
        /// Maximum number of work item store cache refreshes during an import.
        /// </summary>
        private const int MAX_REFRESH_CACHE_COUNT = 1000;

        /// <summary>
        /// Progress handler for the Exported process.
        /// </summary>
        private ProgressHandler progressHandler;

        /// <summary>
        /// Event handler for progress information.
        /// </summary>
        public new event ProgressHandler OnProgress
        {
            // Declared with new, so it hides the base event. Subscribers reached through a
            // TeamProject reference attach to the base event, not this one.
            add { progressHandler += value; }
            remove { progressHandler -= value; }
        }

        /// <summary>Phase 1 notification - creating missing stuff.</summary>
        /// <param name="message">Message text.</param>
        public delegate void NotifyPhase1(string message);

        /// <summary>Event raised when we enter phase 1 - the creation of missing teams, environments, etc.</summary>
        private NotifyPhase1 NotifyPhase1Delegate;

        /// <summary>Event raised when we enter phase 1 - the creation of missing teams, environments, etc.</summary>
        public event NotifyPhase1 OnPhase1
        {
            add { NotifyPhase1Delegate += value; }
            remove { NotifyPhase1Delegate -= value; }
        }


        /// <summary>Phase 2 notification - xml parsed into work items.</summary>
        /// <param name="workItemNames">The work item names.</param>
        public delegate void NotifyPhase2(string[] workItemNames);

        /// <summary>Event raised when we enter phase 2 - the work items being stored in the database.</summary>
        private NotifyPhase2 NotifyPhase2Delegate;

        /// <summary>Event raised when we enter phase 2 - the work items being stored in the database.</summary>
        public event NotifyPhase2 OnPhase2
        {
            add { NotifyPhase2Delegate += value; }
            remove { NotifyPhase2Delegate -= value; }
        }


        /// <summary>Phase 3 notification - correcting incorrectly stored data.</summary>
        public delegate void NotifyPhase3();

        /// <summary>Event to be raised when we enter phase 3 - fix up revised dates, changed dates, titles, author</summary>
        private NotifyPhase3 NotifyPhase3Delegate;

        /// <summary>Event to be raised when we enter phase 3 - fix up revised dates, changed dates, titles, author</summary>
        public event NotifyPhase3 OnPhase3
        {
            add { NotifyPhase3Delegate += value; }
            remove { NotifyPhase3Delegate -= value; }
        }


        /// <summary>Work item event</summary>
        /// <param name="workItemName">Name of the work item.</param>
        public delegate void NotifyWorkItem(string workItemName);

        /// <summary>Event to be raised when a work item has been written.</summary>
        private NotifyWorkItem WorkItemWrittenDelegate;

        /// <summary>Event to be raised when a work item has been written.</summary>
        public event NotifyWorkItem OnWorkItemWritten
        {
            add { WorkItemWrittenDelegate += value; }
            remove { WorkItemWrittenDelegate -= value; }
        }


        /// <summary>History event</summary>
        public delegate void NotifyHistory();

        /// <summary>Event to be raised when history is written.</summary>
        private NotifyHistory HistoryWrittenDelegate;

        /// <summary>Event to be raised when history is written.</summary>
        public event NotifyHistory OnHistoryWritten
        {
            add { HistoryWrittenDelegate += value; }
            remove { HistoryWrittenDelegate -= value; }
        }


        /// <summary>Event to be raised when history is fixed up.</summary>
        private NotifyHistory HistoryUpdatedDelegate;

        /// <summary>Event to be raised when history is fixed up.</summary>
        public event NotifyHistory OnHistoryUpdated
        {
            add { HistoryUpdatedDelegate += value; }
            remove { HistoryUpdatedDelegate -= value; }
        }


        /// <summary>
        /// The kinds of global list handled by the import.
        /// </summary>
        public enum GlobalListType
        {
            /// <summary>
            /// The list of teams.
            /// </summary>
            Team,
            /// <summary>
            /// The list of environments.
            /// </summary>
            Environment
        }

        /// <summary>
        /// Date pattern used for date values in the XML.
        /// </summary>
        string datePattern = Resources.DateFormatyyyyMMdd_HHmmss;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="project">project we are talking to</param>
        /// <param name="wis">store we are using</param>
        /// <param name="server">team server we are talking to</param>
        public TeamProjectEx(Project project, WorkItemStore wis, TeamServer server)
            : base(project, wis, server)
        {
        }

        /// <summary>Export project information to an XML file.</summary>
        /// <param name="filename">file to export to</param>
        /// <param name="progressFunction">callback for progress information</param>
        /// <param name="exportedXml">receives the exported document</param>
        /// <param name="counts">counts array to update with exported values</param>
        /// <returns>status information about the export</returns>
        public Status Export(string filename, TeamProject.Callback progressFunction, ref XmlDocument exportedXml, int[] counts)
        {
            GlobalLists globalLists = new GlobalLists(wis, project);

            Status result = new Status();

            XmlDocument dom = new XmlDocument();

            List<string> teams = globalLists.GetTeams(project.Name);
            List<string> environments = globalLists.GetEnvironments(project.Name);
            List<string> areaPaths = globalLists.GetAreaPaths();
            List<string> iterationPaths = globalLists.GetIterationPaths();


            // Items are grouped by type and ordered oldest first within each type. Import replays
            // them in this order, which decides which links can be recreated.
            string queryStatement = string.Format("SELECT ID, Title FROM WorkItems WHERE [{0}] = @project ORDER BY [{1}], [{2}]",
                                                  Resources.FieldReferenceNameSystemTeamProject,
                                                  Resources.FieldReferenceNameSystemWorkItemType,
                                                  Resources.FieldReferenceNameSystemCreatedDate);

            Hashtable queryContext = new Hashtable();
            queryContext.Add("project", project.Name);
            WorkItemCollection workItems = project.Store.Query(queryStatement, queryContext);

            int count = workItems.Count;
            int index = 0;

            // The root element name must match the rootPath that Import uses to find each section.
            dom.LoadXml("<" + Resources.ScrumExplorer + "/>");
            XmlElement root = dom.DocumentElement;

            root.SetAttribute(Resources.DateStamp, DateTime.Today.ToString(Resources.DateFormatyyyyMMdd));

            XmlElement teamsElem = AddChild(dom, root, Resources.Teams);
            XmlElement environmentsElem = AddChild(dom, root, Resources.Environments);
            XmlElement areasElem = AddChild(dom, root, Resources.AreaPaths);
            XmlElement iterationPathsElem = AddChild(dom, root, Resources.IterationPaths);
            XmlElement workItemsElem = AddChild(dom, root, Resources.WorkItems);
            teams.ForEach(delegate(string teamName)
                              {
                                  AddChild(dom, teamsElem, Resources.Team, teamName);
                              });
            environments.ForEach(delegate(string environment)
                                     {
                                         AddChild(dom, environmentsElem, Resources.Environment, environment);
                                     });
            areaPaths.ForEach(delegate(string areapath)
                                  {
                                      AddChild(dom, areasElem, Resources.AreaPath,
                                               areapath.StartsWith(project.Name + "\\")
                                                   ? areapath.TrimStart(project.Name.ToCharArray())
                                                   : areapath);
                                  });
            iterationPaths.ForEach(
                delegate(string iterationPath)
                    {
                        AddChild(dom, iterationPathsElem, Resources.IterationPath,
                                 iterationPath.StartsWith(project.Name + "\\")
                                     ? iterationPath.TrimStart(project.Name.ToCharArray())
                                     : iterationPath);
                    });
            foreach (WorkItem item in workItems)
            {
                WriteWorkItem(item, dom, workItemsElem, counts);
                // When counts is given and a progress handler is subscribed, counts needs at least
                // five entries. Index 0 counts sprints, 1 sprint backlog items, 2 product backlog
                // items, 3 revisions and 4 retrospective items.
                if (counts != null && counts.Length > 0 && progressHandler != null)
                {
                    string nodeName = item.Type.Name;
                    if (nodeName == Resources.Sprint)
                        counts[0]++;
                    if (nodeName == Resources.SprintBacklogItem)
                        counts[1]++;
                    if (nodeName == Resources.ProductBacklogItem)
                        counts[2]++;
                    if (nodeName == Resources.SprintRetrospectiveItem)
                        counts[4]++;
                    if (progressHandler != null)
                        progressHandler(counts);
                }
                if (progressFunction != null)
                {
                    progressFunction(++index, count);
                }
            }

            // With no file name nothing is written, but the document is still returned through
            // exportedXml.
            if (string.IsNullOrEmpty(filename) == false)
            {
                dom.Save(filename);
            }

            exportedXml = dom;

            return result;
        }

        /// <summary>Import project information from an exported XML document.</summary>
        /// <param name="exportedDom">the exported document</param>
        /// <param name="shiftDates">whether the dates are shifted so the latest sprint lies around today</param>
        /// <param name="progressFunction">callback for progress information</param>
        /// <param name="witDBConnectionString">connection string to the work item tracking database</param>
        /// <returns>status information about the import</returns>
        public Status Import(XmlDocument exportedDom, bool shiftDates, TeamProject.Callback progressFunction, string witDBConnectionString)
        {
            // The shift in days moves the middle of the latest exported sprint to today. It is 0
            // when shifting is off, so every date is imported unchanged.
            int shiftDatesDaysToAdd = shiftDates ? GetMiddleOfLastSprint(exportedDom) : 0;
            Status result = new Status();
            GlobalLists globalLists = new GlobalLists(wis, project);
            Hashtable idHash = new Hashtable();
            Hashtable revisionsHash = new Hashtable();
            Hashtable teamHash = GetListAsHashtable(globalLists.GetTeams(project.Name));
            Hashtable areaPathsHash = GetListAsHashtable(globalLists.GetAreaPaths());
            Hashtable iterationPathsHash = GetListAsHashtable(globalLists.GetIterationPaths());
            Hashtable environmentsHash = GetListAsHashtable(globalLists.GetEnvironments(project.Name));
            List<Fixup> fixups = new List<Fixup>();
            string rootPath = "/" + Resources.ScrumExplorer + "/";
            int areaRootsAdded = 0;
            int iterationRootsAdded = 0;

            XmlElement teamsElem = exportedDom.SelectSingleNode(rootPath + Resources.Teams) as XmlElement;
            XmlElement environmentsElem = exportedDom.SelectSingleNode(rootPath + Resources.Environments) as XmlElement;
            XmlElement areasElem = exportedDom.SelectSingleNode(rootPath + Resources.AreaPaths) as XmlElement;
            XmlElement iterationPathsElem = exportedDom.SelectSingleNode(rootPath + Resources.IterationPaths) as XmlElement;

            // Teams and environments are added before any work item is read, so the team values
            // checked against teamHash in phase 2 include the new ones.
            if (NotifyPhase1Delegate != null)
                NotifyPhase1Delegate(string.Format(Resources.CreatingMissingItem, "teams"));
            if (teamsElem != null && teamsElem.HasChildNodes)
            {
                AddAnyMissingGlobalListItems(teamHash, globalLists, teamsElem.ChildNodes, GlobalListType.Team);
            }

            if (NotifyPhase1Delegate != null)
                NotifyPhase1Delegate(string.Format(Resources.CreatingMissingItem, "environments"));
            if (environmentsElem != null && environmentsElem.HasChildNodes)
            {
                AddAnyMissingGlobalListItems(environmentsHash, globalLists, environmentsElem.ChildNodes, GlobalListType.Environment);
            }

            if (NotifyPhase1Delegate != null)
                NotifyPhase1Delegate(string.Format(Resources.CreatingMissingItem, "area paths"));
            if (areasElem != null && areasElem.HasChildNodes)
            {
                // Returns only the number of new root nodes, which the cache refresh loop below
                // waits for.
                areaRootsAdded = AddAnyMissingTreeStructures(areaPathsHash, globalLists, areasElem.ChildNodes, Node.TreeType.Area);
            }

            if (NotifyPhase1Delegate != null)
                NotifyPhase1Delegate(string.Format(Resources.CreatingMissingItem, "iteration paths"));
            if (iterationPathsElem != null && iterationPathsElem.HasChildNodes)
            {
                iterationRootsAdded = AddAnyMissingTreeStructures(iterationPathsHash, globalLists, iterationPathsElem.ChildNodes, Node.TreeType.Iteration);
            }

            // Refreshes until the project's root node counts reach the number of roots added in
            // phase 1. The refresh runs at least once and at most MAX_REFRESH_CACHE_COUNT - 1
            // times (999). With nothing added it stops after the first refresh.
            int refreshCount = 1;
            do
            {
                if (NotifyPhase1Delegate != null)
                    NotifyPhase1Delegate(string.Format(Resources.RefreshingWisCache, refreshCount.ToString()));
                // Nodes created in phase 1 must be in the cache before phase 2. Otherwise
                // FindNodeInSubTree cannot resolve them and items keep their default area and
                // iteration.
                wis.RefreshCache();
                wis.SyncToCache();
                refreshCount++;
                if (wis.Projects[project.Name].AreaRootNodes.Count >= areaRootsAdded &&
                    wis.Projects[project.Name].IterationRootNodes.Count >= iterationRootsAdded)
                {
                    break;
                }
            } while (refreshCount < MAX_REFRESH_CACHE_COUNT);

            if (NotifyPhase2Delegate != null)
                NotifyPhase2Delegate(GetWorkItemNames());

            XmlElement workItemsElem = exportedDom.SelectSingleNode(rootPath + Resources.WorkItems) as XmlElement;
            if (workItemsElem != null && workItemsElem.HasChildNodes)
            {
                // The count includes non-element nodes and elements of unknown types, which are
                // skipped without advancing progress. Progress can therefore stop below the count.
                int count = workItemsElem.ChildNodes.Count;
                int index = 0;
                foreach (XmlNode node in workItemsElem.ChildNodes)
                {
                    XmlElement itemElem = node as XmlElement;
                    if (itemElem != null)
                    {
                        // Null when the target project has no such type. The element is then
                        // skipped without an error being recorded.
                        Microsoft.TeamFoundation.WorkItemTracking.Client.WorkItemType type = GetWorkItemType(itemElem.Name);
                        if (type != null)
                        {
                            WorkItem item = type.NewWorkItem();
                            ReadWorkItem(itemElem, item, result, idHash, teamHash, fixups, areaPathsHash, iterationPathsHash, revisionsHash, shiftDatesDaysToAdd);
                            if (progressFunction != null)
                            {
                                progressFunction(++index, count);
                            }
                        }
                    }
                }

                // The Fixup settings are static and shared by every fixup. They must be set before
                // any Fix call and hold for the whole pass.
                index = 0;
                count = fixups.Count;
                Fixup.WitDBConnectionString = witDBConnectionString;
                Fixup.Wis = Wis;
                Fixup.RevisionsHash = revisionsHash;
                if (NotifyPhase3Delegate != null)
                    NotifyPhase3Delegate();

                // Fixups run in creation order, per item and then per history. When a later entry
                // is remapped to the same revision, its values replace those of the earlier one.
                foreach (Fixup fixup in fixups)
                {
                    fixup.Fix(result);
                    if (progressFunction != null)
                    {
                        progressFunction(++index, count);
                    }
                    if (HistoryUpdatedDelegate != null)
                        HistoryUpdatedDelegate();
                }
            }

            return result;
        }

        /// <summary>Gets an open file dialog suitable for an import process.</summary>
        /// <returns>the open file dialog</returns>
        public static OpenFileDialog GetOpenFileDialogForImport()
        {
            return GetOpenFileDialogForImportOrExport(null, true);
        }

        /// <summary>Gets an open file dialog suitable for an export process.</summary>
        /// <returns>the open file dialog</returns>
        public static OpenFileDialog GetOpenFileDialogForExport()
        {
            return GetOpenFileDialogForImportOrExport(null, false);
        }

        /// <summary>Gets an open file dialog suitable for an export process.</summary>
        /// <param name="defaultFileName">file name proposed without extension</param>
        /// <returns>the open file dialog</returns>
        public static OpenFileDialog GetOpenFileDialogForExport(string defaultFileName)
        {
            return GetOpenFileDialogForImportOrExport(defaultFileName, false);
        }

        /// <summary>
        /// Gets the open file dialog for import or export.
        /// </summary>
        /// <param name="defaultFileName">file name proposed without extension</param>
        /// <param name="forImport">if set to <c>true</c> [for import].</param>
        /// <returns>the open file dialog</returns>
        private static OpenFileDialog GetOpenFileDialogForImportOrExport(string defaultFileName, bool forImport)
        {
            OpenFileDialog ofd = new OpenFileDialog();

            ofd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            ofd.Filter = string.Format("xml files (*{0})|*{0}", Resources.XmlFileExtension);
            ofd.FilterIndex = 2;
            ofd.RestoreDirectory = true;
            // Only an import requires the chosen file to exist already.
            ofd.CheckFileExists = forImport;
            if (string.IsNullOrEmpty(defaultFileName) == false)
            {
                ofd.FileName = defaultFileName + Resources.XmlFileExtension;
            }

            return ofd;
        }

        /// <summary>
        /// Method to get the number of days from the middle of the latest sprint to today.
        /// </summary>
        /// <param name="sprintData">the exported document</param>
        /// <returns>The number of days</returns>
        private int GetMiddleOfLastSprint(XmlDocument sprintData)
        {
            List<DateTime> startDates = new List<DateTime>();
            List<DateTime> endDates = new List<DateTime>();
            // Each sprint needs at least one history with a positive System.Rev value. That
            // history must also hold start and end fields, because the dates are read from the
            // highest revision.
            foreach (XmlNode sprintParentNode in sprintData.SelectNodes("//" + Resources.Sprint))
            {
                int highestRevNum = 0;
                XmlNode sprintRevNode = null;
                XmlNodeList revisionNodes = sprintParentNode.SelectNodes(".//" + Resources.FieldReferenceNameSystemRev);
                foreach (XmlNode revisionNode in revisionNodes)
                {
                    int revNum = Int32.Parse(revisionNode.Attributes[Resources.Value].Value);
                    if (revNum > highestRevNum)
                    {
                        highestRevNum = revNum;
                        sprintRevNode = revisionNode.ParentNode;
                    }
                }
                //Add highest sprint revision start and end dates.
                string nodeXPath = Resources.FieldReferenceNameSprintStart + "/@" + Resources.Value;
                startDates.Add(DateTime.Parse(sprintRevNode.SelectSingleNode(nodeXPath).Value));
                nodeXPath = Resources.FieldReferenceNameSprintEnd + "/@" + Resources.Value;
                endDates.Add(DateTime.Parse(sprintRevNode.SelectSingleNode(nodeXPath).Value));
            }
            if (startDates.Count == 0)
                return 0;
            int latestSprintIndex = 0;
            for (int index = 1; index < startDates.Count; index++)
            {
                // Strictly greater, so among equal start dates the first sprint found wins.
                if (startDates[index] > startDates[latestSprintIndex])
                    latestSprintIndex = index;
            }
            // Whole days only, and halved with integer division. A 13-day sprint gives a middle 6
            // days after its start.
            int daysInsprint = endDates[latestSprintIndex].Subtract(startDates[latestSprintIndex]).Days;
            int daysToAdd = daysInsprint / 2;
            DateTime newDate = startDates[latestSprintIndex].AddDays(daysToAdd);
            // Positive when the middle lies in the past, for example 100 when it was 100 days ago.
            // A sprint in the future gives a negative value, which moves dates back.
            return DateTime.Today.Subtract(newDate).Days;
        }

        /// <summary>Method to convert array to Hashtable keyed by the string values.</summary>
        /// <param name="list">to convert</param>
        /// <returns>Hashtable records keyed by list item</returns>
        private Hashtable GetListAsHashtable(List<string> list)
        {
            Hashtable results = new Hashtable();
            // Only key membership is used later. A duplicate entry in the list makes Hashtable.Add
            // throw.
            list.ForEach(delegate(string item)
                                {
                                    results.Add(item, null);
                                });
            return results;
        }

        /// <summary>
        /// Method to add any missing records in the global list.
        /// </summary>
        /// <param name="itemsHashTable">Hash table representing existing items</param>
        /// <param name="glists">global list object</param>
        /// <param name="itemsNodeList">nodes representing items being read from imported file</param>
        /// <param name="globalListType">The global list type.</param>
        private void AddAnyMissingGlobalListItems(Hashtable itemsHashTable, GlobalLists glists, XmlNodeList itemsNodeList, GlobalListType globalListType)
        {
            string item;
            // Every child must be an element; any other node type makes the cast in the loop
            // throw.
            foreach (XmlElement node in itemsNodeList)
            {
                item = node.GetAttribute(Resources.Value);
                if (itemsHashTable.Contains(item) == false)
                {
                    //Missing item, add it.
                    switch (globalListType)
                    {
                        case GlobalListType.Environment:
                            glists.AddEnvironment(project.Name, item);
                            break;
                        case GlobalListType.Team:
                            glists.AddTeam(project.Name, item);
                            break;
                        default:
                            {
                                throw new NotSupportedException(string.Format(Resources.GlobalListTypeNotSupported,
                                                                              globalListType.ToString()));
                            }

                    }

                    // Recording the new item means a repeated value in the file is added only
                    // once.
                    itemsHashTable.Add(item, null);
                }
                else
                {
                    //Item already exists, refresh Allowed Values for field name.
                    switch (globalListType)
                    {
                        case GlobalListType.Environment:
                            // Allowed values are refreshed once for every item that already
                            // exists, not once per list.
                            glists.UpdateWorkItemForEnvironmentAllowedValues(project.Name);
                            break;
                        case GlobalListType.Team:
                            glists.UpdateWorkItemForTeamAllowedValues(project.Name);
                            break;
                        default:
                            {
                                throw new NotSupportedException(string.Format(Resources.GlobalListTypeNotSupported,
                                                                              globalListType.ToString()));
                            }

                    }

                }
            }
        }

        /// <summary>Compares the hash of the tree names with the tree data being read in and adds any missing tree structures</summary>
        /// <param name="treeHash">The tree hash.</param>
        /// <param name="glists">global list object</param>
        /// <param name="pathsNodeList">The paths node list.</param>
        /// <param name="treeType">Type of the tree.</param>
        /// <returns>The number of root nodes that were added.</returns>
        private int AddAnyMissingTreeStructures(Hashtable treeHash, GlobalLists glists, XmlNodeList pathsNodeList, Node.TreeType treeType)
        {
            int count = 0;
            string item;
            foreach (XmlElement node in pathsNodeList)
            {
                item = node.GetAttribute(Resources.Value);
                if (treeHash.Contains(item) == false)
                {
                    //Missing item, add it.
                    server.AddTreeStructureToProject(item, project.Name, treeType);
                    treeHash.Add(item, null);
                    // A root node is a path whose only backslash is the leading one. "\Release 1"
                    // counts; "\Release 1\Sprint 2" does not.
                    if (item.LastIndexOf('\\') == 0)
                        ++count;
                }
            }
            return count;
        }

        /// <summary>Gets a work item type.</summary>
        /// <param name="name">The name of the work item.</param>
        /// <returns>the type, or null if none</returns>
        private Microsoft.TeamFoundation.WorkItemTracking.Client.WorkItemType GetWorkItemType(string name)
        {
            // Reverses the space-to-underscore mapping applied to element names by WriteWorkItem.
            string mappedName = name.Replace("_", " ");
            Microsoft.TeamFoundation.WorkItemTracking.Client.WorkItemTypeCollection types = project.WorkItemTypes;
            return (types.Contains(mappedName) == true) ? types[mappedName] : null;
        }

        /// <summary>Gets a list of all the work item names.</summary>
        /// <returns>the list</returns>
        private string[] GetWorkItemNames()
        {
            string[] result = new string[project.WorkItemTypes.Count];
            int index = 0;
            foreach (WorkItemType type in project.WorkItemTypes)
            {
                result[index++] = type.Name;
            }
            return result;
        }

        /// <summary>Read a work item from the xml node.</summary>
        /// <param name="element">containing the information</param>
        /// <param name="item">to be setup</param>
        /// <param name="status">status object to report errors</param>
        /// <param name="idHash">Hashtable mapping original id to new id</param>
        /// <param name="teamHash">The hashtable containing our list of valid teams.</param>
        /// <param name="fixups">list of items to fixup later</param>
        /// <param name="areaPathsHash">The area paths hash.</param>
        /// <param name="iterationPathsHash">The iteration paths hash.</param>
        /// <param name="revisionsHash">Revisions hash to record number of item revisions written.</param>
        /// <param name="shiftDatesDaysToAdd">number of days added to all dates</param>
        private void ReadWorkItem(XmlElement element, WorkItem item, Status status, Hashtable idHash, Hashtable teamHash, List<Fixup> fixups, Hashtable areaPathsHash, Hashtable iterationPathsHash, Hashtable revisionsHash, int shiftDatesDaysToAdd)
        {
            XmlNodeList revisions = element.SelectNodes("histories/history");
            XmlNodeList links = element.SelectNodes("links/Id");

            // Every work item element must have an Id child carrying a value attribute.
            XmlElement idElement = element.SelectSingleNode("Id") as XmlElement;
            string id = idElement.GetAttribute(Resources.Value);
            string title = string.Empty;
            string rev = string.Empty;
            string changedBy = string.Empty;
            int revCount = 1;
            Fixup previousFixup = null;
            // Starts at DateTime.MinValue and carries over to later histories that have no
            // System.ChangedDate element.
            DateTime revisedDate = new DateTime();
            foreach (XmlNode revision in revisions)
            {
                foreach (XmlElement child in revision.ChildNodes)
                {
                    try
                    {
                        string field = child.Name;
                        string value = child.GetAttribute(Resources.Value, "");
                        // Fields missing from the target type are skipped without an error.
                        if (item.Fields.Contains(field) == true && item.Fields[field] != null)
                        {
                            Field myField = item.Fields[field];
                            switch (field)
                            {
                                // Reason is never copied.
                                case "System.Reason":
                                    break;
                                case "System.History":
                                    item.History = value;
                                    break;
                                case "System.AreaPath":
                                    // A path unknown to the hash or the store leaves the item's
                                    // area unchanged without an error. The same applies to the
                                    // iteration path below.
                                    if (areaPathsHash.Contains(value) == true && myField.IsEditable == true)
                                    {
                                        Node sourceNode = item.Store.Projects[item.Project.Name].FindNodeInSubTree(value, Node.TreeType.Area);
                                        if (sourceNode != null)
                                        {
                                            item.AreaId = sourceNode.Id;
                                        }
                                    }
                                    break;
                                case "System.IterationPath":
                                    if (iterationPathsHash.Contains(value) == true && myField.IsEditable == true)
                                    {
                                        Node sourceNode = item.Store.Projects[item.Project.Name].FindNodeInSubTree(value, Node.TreeType.Iteration);
                                        if (sourceNode != null)
                                        {
                                            item.IterationId = sourceNode.Id;
                                        }
                                    }
                                    break;
                                case "Fendetra.VSTS.Scrum.Team":
                                    if (teamHash.Contains(value) == true && myField.IsEditable == true)
                                    {
                                        myField.Value = value;
                                    }
                                    break;
                                // The changed date is not written to the item; the store stamps
                                // its own on save. The shifted value is kept for the fixup, which
                                // writes it into the database afterwards.
                                case "System.ChangedDate":
                                    DateTime parsedChangedDate = DateTime.ParseExact(value, datePattern, DateTimeFormatInfo.InvariantInfo);
                                    revisedDate = parsedChangedDate.AddDays(shiftDatesDaysToAdd);
                                    // A shifted date that lands in the future is clamped to
                                    // midnight today plus revCount seconds. This keeps the clamped
                                    // revisions of one item in increasing order; the third history
                                    // becomes 00:00:03 today.
                                    if (revisedDate > DateTime.Today)
                                    {
                                        revisedDate = DateTime.Today.AddSeconds(revCount);
                                    }
                                    break;
                                case "System.Title":
                                    // The unmodified title goes to the fixup, which writes it over
                                    // the period-suffixed title stored by the intermediate saves.
                                    title = value;
                                    if (myField.IsEditable == true)
                                    {
                                        //This is a trick, we add a period to the end of the title when there is more than one history
                                        //so the final save still changes the title; the period is removed again after the last history.
                                        myField.Value = (revisions.Count != 1) ? value + "." : value;
                                    }
                                    break;
                                // Rev and ChangedBy are never set on the item. They only feed the
                                // fixup and the error messages.
                                case "System.Rev":
                                    rev = value;
                                    break;
                                case "System.ChangedBy":
                                    changedBy = value;
                                    break;
                                case "System.Description":
                                    // An empty description does not clear the one set by an
                                    // earlier history.
                                    if (string.IsNullOrEmpty(value) == false)
                                    {
                                        item.Description = value;
                                    }
                                    break;
                                default:
                                    if (myField.FieldDefinition.FieldType == FieldType.DateTime)
                                    {
                                        if (myField.IsEditable == true)
                                        {
                                            // Other date fields must match datePattern exactly. A
                                            // mismatch throws, is recorded below, and the
                                            // remaining fields are still read.
                                            myField.Value = DateTime.ParseExact(value, datePattern, DateTimeFormatInfo.InvariantInfo).AddDays(shiftDatesDaysToAdd);
                                        }
                                    }
                                    else
                                    {
                                        if (myField.IsEditable == true)
                                        {
                                            myField.Value = value;
                                        }
                                    }
                                    break;
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        // One bad field does not stop the history. The error names the original id
                        // and the field.
                        status.AddError("Original Id " + id + " (" + child.Name + "): " + exception.Message);
                    }
                }

                // Links are added before the first save only, and later saves carry them forward.
                // A link is only recreated when its target was already imported in this pass, so
                // the document order decides which links survive.
                if (revCount == 1)
                {
                    foreach (XmlElement link in links)
                    {
                        string linkId = link.GetAttribute(Resources.Value);
                        if (idHash.ContainsKey(linkId) == true)
                        {
                            RelatedLink relatedLink = new RelatedLink((int)idHash[linkId]);
                            relatedLink.Comment = link.GetAttribute(Resources.Comment);
                            try
                            {
                                item.Links.Add(relatedLink);
                            }
                            catch (ValidationException exception)
                            {
                                // A duplicate related link is tolerated, because the link may
                                // already exist from the other end. Any other validation error is
                                // rethrown and leaves Import.
                                if (exception.Message.Contains(Resources.TF26181_DuplicateLink) == false)
                                {
                                    throw exception;
                                }
                            }
                        }
                    }
                }


                // With a single history the item is saved once here. With several, every history
                // except the last is saved here, and the last is saved after the loop once the
                // trailing period is removed. Three histories therefore give three saves: after
                // histories 1 and 2, then after the loop.
                if (revisions.Count == 1 || (revisions.Count != 1 && revCount != revisions.Count))
                {
                    //This is a trick - we save the item and store the new Id instead of the
                    //original. If the list does not contain the new Id we don't save
                    //the history as otherwise we would lose the original link information.
                    //See fixup for relation.
                    if (SaveWorkItem(item, status, id, rev))
                    {
                        // Maps the original id string to the new integer id. Later items use it to
                        // resolve their links.
                        idHash[id] = item.Id;
                    }
                }

                // Each fixup's Revised Date becomes the changed date of the next history, matching
                // when that revision was superseded. The fixup for the last history keeps a null
                // revised date.
                if (previousFixup != null)
                {
                    previousFixup.RevisedDate = revisedDate;
                }

                // An Id of 0 means no save has succeeded yet for this item, so there is no stored
                // revision to fix and none is recorded.
                if (item.Id != 0)
                {
                    // The rev passed here is the 1-based position of the history in the document,
                    // not the store's revision number. Fix reconciles the two.
                    previousFixup = new Fixup(item.Id, revCount, revisedDate, id, title, rev, changedBy);
                   
                    fixups.Add(previousFixup);
                }
                if (HistoryWrittenDelegate != null)
                    HistoryWrittenDelegate();

                revCount++;
            }
            // The title must end in the period appended when the last history set it. Otherwise a
            // genuine last character is cut.
            if (revisions.Count > 1 && revCount == revisions.Count + 1)
            {
                //Remove trailing period.
                item.Title = item.Title.Substring(0, item.Title.Length - 1);

                if (SaveWorkItem(item, status, id, rev))
                {
                    idHash[id] = item.Id;
                }
            }

            if (item.Id != 0)
            {
                // Maps the new id to the number of histories in the document. Fix compares
                // revision positions against this count.
                revisionsHash[item.Id] = revisions.Count;
            }
            if (WorkItemWrittenDelegate != null)
                WorkItemWrittenDelegate(item.Type.Name);
        }

        /// <summary>Saves the work item and records any errors to the status object.</summary>
        /// <param name="item">to be saved</param>
        /// <param name="status">status object to be update in the event of error</param>
        /// <param name="originalId">The original id of the work item.</param>
        /// <param name="originalRevision">The original revision of the work item.</param>
        /// <returns>true if saved ok, false if not</returns>
        private bool SaveWorkItem(WorkItem item, Status status, string originalId, string originalRevision)
        {
            try
            {
                StringBuilder messages = new StringBuilder();
                // Every field is checked so that all invalid ones are reported together.
                if (ValidateWorkItem(item, messages) == true)
                {
                    item.Save();
                    // Returns true only when the save produced an id. Validation failures and
                    // exceptions are recorded and return false, never throw.
                    return (item.Id != 0);
                }

                string error = "Work item validation error. Original Id " + originalId + " (rev " + originalRevision + "): " + messages.ToString();
                status.AddError(error);
            }
            catch (Exception exception)
            {
                status.AddError("Original Id " + originalId + " (rev " + originalRevision + "): " + exception.Message);
            }
            return false;
        }

        /// <summary>
        /// Validates the work item.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="messages">The messages.</param>
        /// <returns>true if all fields are valid</returns>
        private bool ValidateWorkItem(WorkItem item, StringBuilder messages)
        {
            bool result = true;
            foreach (Field f in item.Fields)
            {
                if (f.Status != FieldStatus.Valid)
                {
                    messages.Append(" \nField " + f.Name + " is invalid");
                    messages.Append(" \nStatus " + f.Status.ToString());
                    messages.Append(" \nValue " + f.Value);
                    // For list violations the allowed values are listed to help correct the
                    // exported value.
                    if (f.Status == FieldStatus.InvalidListValue)
                    {
                        messages.Append(" \n");
                        messages.Append(" --------------------- \n");
                        messages.Append(" Allowed Values are: \n");
                        foreach (object allowedValue in f.AllowedValues)
                        {
                            messages.AppendFormat("{0}\n", allowedValue.ToString());
                        }
                    }
                    result = false;
                }
            }
            return result;
        }

        /// <summary>Write a work item to the Xml document</summary>
        /// <param name="item">to be written</param>
        /// <param name="dom">the Xml document reperesenting the item</param>
        /// <param name="root">the root element to be written</param>
        /// <param name="counts">counts array to update with exported values</param>
        private void WriteWorkItem(WorkItem item, XmlDocument dom, XmlElement root, int[] counts)
        {
            string name = item.Type.Name;
            // XML element names cannot contain spaces. GetWorkItemType maps underscores back to
            // spaces on import.
            XmlElement itemElem = AddChild(dom, root, name.Replace(" ", "_"));
            AddChild(dom, itemElem, "Id", item.Id.ToString());

            XmlElement historiesElem = AddChild(dom, itemElem, Resources.Histories);
            XmlElement linksElem = AddChild(dom, itemElem, Resources.Links);

            // One history element is written per revision, oldest first. ReadWorkItem replays them
            // as successive saves.
            foreach (Revision itemRev in item.Revisions)
            {
                XmlElement history = AddChild(dom, historiesElem, Resources.History);
                AddItemMembers(itemRev.Fields, dom, history);
                if (counts != null)
                {
                    counts[3]++;
                }
            }

            // Only related links are exported. Hyperlinks, attachments and external links are not
            // carried over.
            foreach (Link link in item.Links)
            {
                if (link.BaseType == BaseLinkType.RelatedLink)
                {
                    RelatedLink relatedLink = (RelatedLink)link;
                    XmlElement newId = AddChild(dom, linksElem, "Id", relatedLink.RelatedWorkItemId.ToString());
                    newId.SetAttribute(Resources.Comment, relatedLink.Comment);
                }
            }
        }

        /// <summary>Writes out a set of fields to the element</summary>
        /// <param name="fields">to be written</param>
        /// <param name="dom">the Dom</param>
        /// <param name="element">the element to write them to</param>
        private void AddItemMembers(FieldCollection fields, XmlDocument dom, XmlElement element)
        {
            foreach (Field field in fields)
            {
                // Fields with a null value are omitted, so the import leaves them at the new
                // item's defaults.
                if (field.Value != null)
                {
                    string name = field.Name;
                    switch (name)
                    {
                        case "ID":
                        case "AreaID":
                        case "IterationID":
                        case "Work Item Type":
                        case "Team Project":
                        case "RelatedLinkCount":
                        case "ExternalLinkCount":
                        case "AttachedFileCount":
                        case "HyperLinkCount":
                        case "Revised Date":
                        // These fields are not exported, so the import never tries to set them.
                        case "Node Name":
                            //We're not interested in this information.
                            break;
                        case "Iteration Path":
                        case "Area Path":
                            // The project prefix is stripped so paths can be imported into another
                            // project. For project "Alpha", "Alpha\Sprint 1" becomes "\Sprint 1",
                            // the form counted as a root on import.
                            string value = (field.Value.ToString().StartsWith(project.Name + "\\") == true) ? field.Value.ToString().TrimStart(project.Name.ToCharArray()) : field.Value.ToString();
                            AddChild(dom, element, field.ReferenceName, value);
                            break;
                        default:
                            if (field.FieldDefinition.FieldType == FieldType.DateTime)
                            {
                                DateTime dateValue;
                                // Dates are written in datePattern so the import's ParseExact
                                // accepts them. A value that does not parse is written raw, and
                                // the import then records an error for that field.
                                if (DateTime.TryParse(field.Value.ToString(), out dateValue) == true)
                                {
                                    AddChild(dom, element, field.ReferenceName, dateValue.ToString(datePattern));
                                }
                                else
                                {
                                    AddChild(dom, element, field.ReferenceName, field.Value.ToString());
                                }
                            }
                            else
                            {
                                AddChild(dom, element, field.ReferenceName, field.Value.ToString());
                            }
                            break;
                    }
                }
            }
        }

        #region Xml Support Functions

        /// <summary>Adds an empty element.</summary>
        /// <param name="dom">document</param>
        /// <param name="parent">parent element</param>
        /// <param name="name">of the element to add</param>
        /// <returns>the new element</returns>
        private XmlElement AddChild(XmlDocument dom, XmlElement parent, string name)
        {
            XmlElement result = dom.CreateElement(name);
            parent.AppendChild(result);
            return result;
        }

        /// <summary>Adds an element with a value attribute.</summary>
        /// <param name="dom">document</param>
        /// <param name="parent">parent element</param>
        /// <param name="name">of the element to add</param>
        /// <param name="value">the value of the value attribute</param>
        /// <returns>the new element</returns>
        private XmlElement AddChild(XmlDocument dom, XmlElement parent, string name, string value)
        {
            XmlElement result = dom.CreateElement(name);
            parent.AppendChild(result);
            result.SetAttribute(Resources.Value, value);
            return result;
        }

        #endregion

        #region Nasty collection types

        /// <summary>Class to represent the status of an import process.</summary>
        public class Status
        {
            /// <summary>Gets a value indicating whether we were successful.</summary>
            public bool Success
            {
                // Success stays true until the first error is added.
                get { return errors.Count == 0; }
            }

            /// <summary>Gets the list of errors.</summary>
            public string[] Errors
            {
                get { return errors.ToArray(); }
            }

            /// <summary>Adds errors to the list.</summary>
            /// <param name="error">to be added</param>
            public void AddError(string error)
            {
                // A newline is appended to each error, so the errors can be concatenated directly.
                errors.Add(error + Environment.NewLine);
            }

            /// <summary>The list of errors we've found.</summary>
            private List<string> errors = new List<string>();
        }

        /// <summary>Class to represent a revised date fixup</summary>
        public class Fixup
        {
            /// <summary>Create an instance of the class.</summary>
            /// <param name="id">of the work item</param>
            /// <param name="rev">which revision of the work item</param>
            /// <param name="changedDate">when it was updated</param>
            /// <param name="originalId">original Id</param>
            /// <param name="originalTitle">original Title</param>
            /// <param name="originalRevisionId">original Revision Id</param>
            /// <param name="originalChangedBy">The original Changed By value</param>
            public Fixup(int id, int rev, DateTime changedDate, string originalId, string originalTitle, string originalRevisionId, string originalChangedBy)
            {
                this.id = id;
                this.rev = rev;
                this.changedDate = changedDate;
                this.originalId = originalId;
                this.originalRevisionId = originalRevisionId;
                this.originalTitle = originalTitle;
                this.originalChangedBy = originalChangedBy;
            }

            /// <summary>Sets the revised date.</summary>
            /// <value>The revised date.</value>
            public DateTime? RevisedDate
            {
                set { revisedDate = value; }
            }

            /// <summary>Set the connection string to be used to install fix ups.</summary>
            public static string WitDBConnectionString
            {
                set { witDBConnectionString = value; }
            }

            /// <summary>Sets the work item store we should be using.</summary>
            public static WorkItemStore Wis
            {
                set { wis = value; }
            }

            /// <summary>Sets the revisions hash to record number of item revisions written.</summary>
            public static Hashtable RevisionsHash
            {
                set { revisionsHash = value; }
            }


            /// <summary>Fix the revised date up using the connection string provided.</summary>
            /// <param name="status">call this to report errors</param>
            public void Fix(Status status)
            {
                // Import sets Wis before running fixups; without it every fix only records an
                // error.
                if (wis == null)
                {
                    status.AddError(Resources.WorkItemStoreNotSet);
                    return;
                }

                // Only items recorded in the revisions hash, meaning saved with a non-zero id, are
                // fixed.
                if (revisionsHash != null && revisionsHash.ContainsKey(id))
                {
                    // Fetches the latest stored revision to compare against this entry's history
                    // position.
                    WorkItem item = wis.GetWorkItem(id);

                    if (item == null)
                    {
                        status.AddError(string.Format(Resources.LatestRevisionNotFound, id.ToString()));
                        return;
                    }

                    int newRev = item.Revision;
                    // True only when the history position is above the store's latest revision,
                    // which happens when some saves of this item failed. For example, three
                    // histories with two stored revisions: the fixups for positions 1 and 2 are
                    // applied normally, and the fixup for position 3 is remapped to revision 2
                    // below.
                    if (Math.Min(rev, newRev) != rev)
                    {
                        //We're off to rev 1 start, increment our rev to the latest saved rev.

                        if (rev < (int)revisionsHash[id])
                        {
                            //We've written all the revisions already so we don't need to update the last rev.
                            return;
                        }

                        //Update first revision.
                        rev = newRev;
                        // The previous revision's Revised Date is set to this entry's changed
                        // date, so no gap is left between the two revisions.
                        int firstRev = rev - 1;
                        if (firstRev > 0)
                        {
                            string FixUpSQL = "UPDATE [WorkItemsWere]" +
                                " SET [Revised Date] = CONVERT(datetime, '" + Format(changedDate) + "',120)"
                                + " WHERE [ID] = " + id.ToString() + " AND [Rev] = " + (firstRev).ToString();
                            ExecuteSQLStatement(FixUpSQL, firstRev, ref status, false);
                        }
                    }

                    // The latest revision is kept in the WorkItemsAre and WorkItemsLatest tables.
                    // Older revisions are updated in WorkItemsWere in the branch below.
                    if (rev == newRev)
                    {
                        //Update last revision in WorkItemsAre and WorkItemsLatest
                        string template =
                            "UPDATE {0} " +
                            " SET [Changed Date] = CONVERT(datetime, '" + Format(changedDate) + "',120), " +
                            " [Changed By] = @changedBy, " +
                            " [Title] = @title " +
                            " WHERE [ID] = " + id.ToString() + " AND [Rev] = " + newRev.ToString();

                        string FixUpSQL =
                            string.Format(template, Resources.WorkItemsAre);
                        ExecuteSQLStatement(FixUpSQL, rev, ref status, false);

                        FixUpSQL =
                            string.Format(template, Resources.WorkItemsLatest);
                        ExecuteSQLStatement(FixUpSQL, rev, ref status, false);
                    }
                    else if (newRev != 1)
                    {
                        //Not last revision, update WorkItemsWere.
                        string template =
                            "UPDATE {0} SET [Changed Date] = CONVERT(datetime, '" + Format(changedDate) + "',120), [Changed By] = @changedBy, [Title] = @title ";
                        // The Revised Date is only set when a following history supplied it.
                        // Otherwise the column is left as stored.
                        string optionalRevisedDate = (revisedDate.HasValue == true) ?
                            ", [Revised Date] = CONVERT(datetime, '" + Format(revisedDate.Value) + "',120)"
                            : "";
                        string whereClause =
                            " WHERE [ID] = " + id.ToString() + " AND [Rev] = " + rev.ToString();

                        string FixUpSQL = string.Format(template, Resources.WorkItemsWere) +
                            optionalRevisedDate + whereClause;
                        ExecuteSQLStatement(FixUpSQL, rev, ref status, false);
                    }

                    string FixUpLongTextsSQL = "UPDATE WorkItemLongTexts" +
                        " SET [AddedDate] = CONVERT(datetime, '" + Format(changedDate) + "',120)"
                        + " WHERE [ID] = " + id.ToString() + " AND [Rev] = " + rev.ToString();
                    // Zero affected rows is not reported for this statement. A revision without
                    // long-text rows simply matches nothing.
                    ExecuteSQLStatement(FixUpLongTextsSQL, rev, ref status, true);
                }
            }

            /// <summary>
            /// Executes the SQL statement.
            /// </summary>
            /// <param name="sqlCommand">The SQL command.</param>
            /// <param name="revision">The revision.</param>
            /// <param name="status">The status.</param>
            /// <param name="ignoreRowCount">true/false</param>
            private void ExecuteSQLStatement(string sqlCommand, int revision, ref Status status, bool ignoreRowCount)
            {
                // Each statement opens its own connection. Every failure is recorded in status and
                // none is thrown.
                using (SqlConnection connection = new SqlConnection(witDBConnectionString))
                {
                    try
                    {
                        connection.Open();
                        SqlCommand DBCommand = new SqlCommand(sqlCommand, connection);
                        // A null parameter value would leave the parameter unsupplied, so an empty
                        // string is sent instead. Both parameters are bound even when the
                        // statement does not use them.
                        DBCommand.Parameters.AddWithValue("@changedBy", originalChangedBy ?? string.Empty);
                        DBCommand.Parameters.AddWithValue("@title", originalTitle ?? string.Empty);
                        int rowsAffected = DBCommand.ExecuteNonQuery();
                        // Zero affected rows counts as a failure unless the caller opts out.
                        if (rowsAffected == 0 && !ignoreRowCount)
                        {
                            string errMsg = string.Format(
                                "Failed to update the following item...\n" +
                                "  System.Title={0}\n" +
                                "  Original ID={1}\n" +
                                "  Original Rev={2}\n" +
                                "  New ID={3}\n" +
                                "  New Rev={4}\n\n",
                                originalTitle, 
                                originalId, 
                                originalRevisionId,
                                id.ToString(),
                                revision.ToString());
                            status.AddError(errMsg);
                        }
                    }
                    catch (Exception exception)
                    {
                        status.AddError(exception.Message);
                    }
                    finally
                    {
                        // The connection is closed here, and the using block also disposes it.
                        if (connection.State != ConnectionState.Closed)
                            connection.Close();
                    }
                }
            }

            /// <summary>
            /// Formats the specified date.
            /// </summary>
            /// <param name="date">The date.</param>
            /// <returns>the formatted date</returns>
            private string Format(DateTime date)
            {
                // One hour is subtracted from every written time when the process started on a
                // daylight saving day. During daylight saving, 14:30 is written as 13:30. The
                // pattern must produce text that CONVERT style 120 accepts.
                return date.AddHours(daylightSaving ? -1 : 0).ToString(datePattern);
            }

            /// <summary>
            /// The id.
            /// </summary>
            private int id;
            /// <summary>
            /// The rev.
            /// </summary>
            private int rev;
            /// <summary>
            /// The original id.
            /// </summary>
            private string originalId;
            /// <summary>
            /// The original revision id.
            /// </summary>
            private string originalRevisionId;
            /// <summary>
            /// The original title.
            /// </summary>
            private string originalTitle;
            /// <summary>
            /// The original changed by.
            /// </summary>
            private string originalChangedBy;
            /// <summary>
            /// The changed date.
            /// </summary>
            private DateTime changedDate;
            /// <summary>
            /// The revised date.
            /// </summary>
            private DateTime? revisedDate = null;

            /// <summary>
            /// The connection string to the WIT database.
            /// </summary>
            private static string witDBConnectionString = null;

            /// <summary>
            /// ADO.NET Sql date pattern
            /// </summary>
            private static string datePattern = Resources.DateFormatyyyyMMdd_HHmmss;

            /// <summary>
            /// Are we daylight saving time?
            /// </summary>
            private static bool daylightSaving = DateTime.Today.IsDaylightSavingTime();

            /// <summary>
            /// The Work Item Store we should be using.
            /// </summary>
            private static WorkItemStore wis = null;

            /// <summary>
            /// The hash used to record the number of revisions actually written.
            /// </summary>
            private static Hashtable revisionsHash = null;
        }
        #endregion
    }
}
