/*
 * Imports an XML document with a fendetra root into a Team Foundation project as sprint, sprint
 * backlog, sprint retrospective and product backlog work items, then rewrites the dates of the
 * saved revisions directly in the work item database. ReadGeneral first stamps each sprint
 * backlog's history entries with their parent's sprint number, description, user and link. It then
 * creates one sprint backlog item per distinct name and finally creates product backlog items,
 * linking them through linksHash to the sprint backlogs that named them. Each history entry is
 * saved as its own revision whose title starts with its start and end dates, and FixHistoryDates
 * later moves those prefixes into the revision date columns. The Peek methods only load and scan a
 * document, either for its latest date or for the team and user names a caller must map; a failing
 * item is recorded as a population error and the import carries on.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using System.Data.SqlClient;
using System.Data.Sql;
using ComponentLibrary.Properties;

namespace ComponentLibrary
{
    /// <summary>
    /// sbiHash and linksHash are filled during a Read and never cleared, so one instance is meant
    /// for one import.
    /// </summary>
    public class Importer : Mover
    {
        /// <summary>
        /// Selects how WriteHistory turns a history entry's state into the item's state and sprint
        /// number; Special treats "Deferred" as "In Progress" with no sprint number.
        /// </summary>
        private enum DeferredAction
        {
            Normal,
            Special
        }
        XmlDocument dom = new XmlDocument();
        XmlElement root;
        XPathNavigator nav;
        /// <summary>
        /// Link type for every changeset link; null when the store has no type named "Fixed in
        /// Changeset".
        /// </summary>
        RegisteredLinkType changesetType;    
        /// <summary>
        /// Source team name to project team name; a key whose value is null counts as unmapped.
        /// </summary>
        Hashtable teamMap;
        Hashtable userMap;
        /// <summary>
        /// Written by AddSprintBacklogs after each save and read by AddLinks, so sprint backlogs
        /// must be saved before product backlogs.
        /// </summary>
        Hashtable linksHash = new Hashtable();    //backlogname:[taskId, ... ]
        /// <summary>
        /// The stored value is the order in which a name was first seen; Hashtable enumeration has
        /// no order, so AddSprintBacklogs sorts on these values.
        /// </summary>
        Hashtable sbiHash = new Hashtable();              // name:order
        string server;
        /// <summary>
        /// Days added to every imported date, both in the sprint date fields and in the title
        /// prefixes; a negative value moves dates back.
        /// </summary>
        int daysToShift;
        DeferredAction deferredAction;
        /// <summary>
        /// Positional indexes into the project's WorkItemTypes collection, so they depend on the
        /// order in which the project lists its types.
        /// </summary>
        const int PRODUCTBACKLOG = 0;
        const int SPRINTBACKLOG = 1;
        const int SPRINTRETRO = 2;
        const int SPRINT = 3;
        #region public interface

        /// <summary>
        /// server is the SQL Server host that FixHistoryDates connects to with integrated security.
        /// </summary>
        public Importer(TeamProject project, string server, int daysToShift) 
        {
            this.project = project.Project;
            this.wis = project.Wis;
            this.server = server;
            this.daysToShift = daysToShift;
            // With no resolver, loading into this document does not fetch external DTDs or
            // entities.
            dom.XmlResolver = null;
            changesetType = GetChangesetType(wis);
        }

        /// <summary>
        /// Linear scan by display name; the first match is returned.
        /// </summary>
        private RegisteredLinkType GetChangesetType(WorkItemStore store)
        {
            foreach (RegisteredLinkType rlt in store.RegisteredLinkTypes)
            {
                if (rlt.Name == "Fixed in Changeset")
                {
                    return rlt;
                }
            }
            return null;
        }

        /// <summary>
        /// The maps are normally those from PeekFromFile with their values filled in; a key left
        /// null makes the matching attribute empty or leaves its field unset.
        /// </summary>
        public void ReadFromFile(string filename, Hashtable teamMap, Hashtable userMap)
        {
            this.teamMap = teamMap;
            this.userMap = userMap;
            dom.Load(filename);
            ReadGeneral();
        }

        /// <summary>
        /// Teams map to themselves, so only teams in the project's global team list are kept; a
        /// null user map makes user names pass through unchanged.
        /// </summary>
        public void ReadFromDom(XmlDocument dom, string projectName)
        {
            this.teamMap = BuildTeamMap(projectName);
            this.userMap = null;
            this.dom = dom;
            ReadGeneral();
        }

        private Hashtable BuildTeamMap(string projectName)
        {
            Hashtable map = new Hashtable();
            GlobalLists lists = new GlobalLists(this.wis, this.project);
            List<string> theTeams = lists.GetTeams(projectName);
            foreach (string team in theTeams)
            {
                map[team] = team;
            }
            return map;
        }

        public void ReadFromStream(Stream stream, Hashtable teamMap, Hashtable userMap)
        {
            this.teamMap = teamMap;
            this.userMap = userMap;
            dom.Load(stream);
            ReadGeneral();
        }

        /// <summary>
        /// Only scans the document: stamp receives its datestamp and highest the latest sprint end
        /// or history date; no work items are created.
        /// </summary>
        public void PeekFromFile(string filename, ref DateTime? stamp, ref DateTime? highest)
        {
            dom.Load(filename);
            PeekGeneral(ref stamp, ref highest);
        }

        public void PeekFromStream(Stream stream, ref DateTime? stamp, ref DateTime? highest)
        {
            dom.Load(stream);
            PeekGeneral(ref stamp, ref highest);
        }

        /// <summary>
        /// Returns a key for each distinct team and user value, each mapped to null for the caller
        /// to fill in.
        /// </summary>
        public void PeekFromFile(string filename, ref Hashtable teamMap, ref Hashtable userMap)
        {
            dom.Load(filename);
            PeekGeneral(ref teamMap, ref userMap);
        }

        public void PeekFromStream(Stream stream, ref Hashtable teamMap, ref Hashtable userMap)
        {
            dom.Load(stream);
            PeekGeneral(ref teamMap, ref userMap);
        }

        #endregion

        #region specific implementation

        private void PeekGeneral(ref DateTime? stamp, ref DateTime? highest)
        {
            nav = dom.CreateNavigator();
            root = dom.DocumentElement;
            // Reset first so a value passed in by the caller cannot win the comparison.
            highest = null;
            try
            {
                // A missing attribute yields an empty string, which Parse rejects, so stamp
                // becomes null as for any unparsable value.
                stamp = DateTime.Parse(root.GetAttribute("datestamp"));
            }
            catch (Exception)
            {
                stamp = null;
            }
            // Both node sets feed the same highest, so the result is the latest over sprint end
            // dates and history dates at any depth.
            TestAllDates(nav.Select("/fendetra/sprint"), "end", ref highest);
            TestAllDates(nav.Select("/fendetra//history"), "date", ref highest);
        }

        private void PeekGeneral(ref Hashtable teamMap, ref Hashtable userMap)
        {
            nav = dom.CreateNavigator();
            teamMap = BuildMap("team");
            userMap = BuildMap("user");
        }

        private Hashtable BuildMap(string attribute)
        {
            // Selects every element carrying the attribute at any depth; repeated values collapse
            // into one key.
            XPathNodeIterator nodes = nav.Select("//*[@" + attribute + "]");
            Hashtable map = new Hashtable();
            while (nodes.MoveNext())
            {
                XPathNavigator thisNode = nodes.Current;
                string name = thisNode.GetAttribute(attribute, "");
                map[name] = null;
            }
            return map;
        }

        /// <summary>
        /// Keeps the largest parsed date, and ends null only when no node has a parsable date.
        /// Example: dates null, 3 May, 1 May, 9 May give highest null, then 3 May, 3 May again,
        /// then 9 May.
        /// </summary>
        private void TestAllDates(XPathNodeIterator nodes, string attribute, ref DateTime? highest)
        {
            while (nodes.MoveNext())
            {
                XPathNavigator thisNode = nodes.Current;
                DateTime? date = Utility.AttributeToDate (thisNode, attribute);
                if (highest.HasValue && (!date.HasValue || date <= highest))
                {
                    continue;
                }
                else
                {
                    highest = date;
                }
            }
        }
        private void ReadGeneral()
        {
            nav = dom.CreateNavigator();
            root = dom.DocumentElement;

            XPathNodeIterator sprintNodes = nav.Select("/fendetra/sprint");
            XPathNodeIterator backlogNodes = nav.Select("/fendetra/sprint/sprintBacklog");
            XPathNodeIterator productBacklogNodes = nav.Select("/fendetra/productBacklog");
            XPathNodeIterator historyNodes = nav.Select("/fendetra//history");
            XPathNodeIterator retroNodes = nav.Select("/fendetra/sprint/sprintRetrospective");
            XPathNodeIterator allBacklogNodes = nav.Select("/fendetra/sprintBacklog");

            // Expected totals fill slots 5 to 9 before any work item is created, so the first
            // progress event can report them; slots 0 to 4 count what is actually added.
            counts[5] = sprintNodes.Count;
            // Note that sprintBacklog may not be directly under sprint, just lead in the right direction - throwing off the count!
            counts[6] = backlogNodes.Count + allBacklogNodes.Count;  
            counts[7] = productBacklogNodes.Count;
            counts[8] = historyNodes.Count;
            counts[9] = retroNodes.Count;
            RaiseProgressEvent();

            // Order matters: AddSprints and RecordOrphans stamp the history nodes that
            // AddSprintBacklogs reads, AddSprintBacklogs fills linksHash for AddProductBacklogs,
            // and FixHistoryDates needs every date-prefixed revision to be saved already.
            AddSprints(sprintNodes);
            // Sprint backlogs placed directly under the root are stamped with an empty sprint
            // number.
            RecordOrphans (allBacklogNodes);
            AddSprintBacklogs();
            AddProductBacklogs(productBacklogNodes);
            FixHistoryDates();
            RaiseSuccessEvent();
        }

        /// <summary>
        /// Sprints are numbered 1, 2, 3 and so on in document order through counts[0].
        /// </summary>
        private void AddSprints(XPathNodeIterator nodes)
        {
            WorkItemTypeCollection wits = project.WorkItemTypes;
            string title = "";
            while (nodes.MoveNext())
            {
                try
                {
                    // read the xml node
                    XPathNavigator thisNode = nodes.Current;
                    WorkItem workItem = new WorkItem(wits[SPRINT]);
                    title = GetTitle(Utility.AttributeToString(thisNode, "name", "Unnamed"));
                    workItem.Title = title;
                    workItem.Fields["System.Description"].Value = Utility.AttributeToString(thisNode, "desc", "");
                    // The number is taken before the save, so a sprint whose save throws still
                    // uses up a number and the rest of this block, including its backlogs,
                    // retrospectives and changesets, is skipped.
                    workItem.Fields["Fendetra.VSTS.Scrum.SprintNumber"].Value = ++counts[0];
                    SetIntIfPresent(workItem.Fields["Fendetra.VSTS.Scrum.Capacity"], thisNode, "capacity");
                    SetDateIfPresent(workItem.Fields["Fendetra.VSTS.Scrum.SprintStart"], thisNode, "start");
                    SetDateIfPresent(workItem.Fields["Fendetra.VSTS.Scrum.SprintEnd"], thisNode, "end");
                    SaveWorkItem(workItem, "Adding Sprint: " + title);
                    RaiseProgressEvent();
                    // add the sprint backlogs for this sprint
                    RecordSprintBacklogs(thisNode, counts[0]);
                    AddSprintRetros(project, thisNode);
                    AddChangesets(workItem, thisNode);
                }
                catch
                {
                    AddPopulationError("Failed to add Sprint '" + title + "'");
                }
            }
        }

        private void AddChangesets (WorkItem item, XPathNavigator node)
        {
            // A missing attribute gives an empty string, so no links are added; "101|102|84" gives
            // three changeset links.
            string changesets = node.GetAttribute ("changesets", "");
            if (changesets.Length > 0)
            {
                //  Example:  <history date="2004-08-10 13:00" effort="72" work="80" state="InProgress" changesets="101|102|84"/>
                string[] list = changesets.Split('|');
                foreach (string number in list)
                {
                    ExternalLink link = new ExternalLink(changesetType, number);
                    item.Links.Add(link);
                }
            }
        }

        /// <summary>
        /// Only sprintBacklog elements that are direct children of this sprint are stamped.
        /// </summary>
        private void RecordSprintBacklogs(XPathNavigator sprintNode, int sprintNo)
        {
            XPathNodeIterator backlogNodes = sprintNode.Select("sprintBacklog");
            string num = sprintNo.ToString();
            RecordBacklogs(backlogNodes, num);
        }

        private void RecordOrphans(XPathNodeIterator orphans)
        {
            RecordBacklogs(orphans, "");
        }
        
        /// <summary>
        /// Changes the loaded document in place by adding attributes to each history element.
        /// </summary>
        private void RecordBacklogs(XPathNodeIterator backlogNodes, string sprintNum)
        {
            while (backlogNodes.MoveNext())
            {
                // get the history nodes for this backlog
                XPathNavigator backlogNode = backlogNodes.Current;
                XPathNodeIterator historyNodes = backlogNode.Select("history");
                // store the sprintnumber, desc, user and link for each history record.
                // we need to store for each history node, so it's visible when we add the history node xml.
                // sprint number, desc and user are not stored in the history nodes in the xml
                // this  just makes it easier to add the rest of the history
                string name = Utility.AttributeToString(backlogNode, "name", "");
                string desc = Utility.AttributeToString(backlogNode, "desc", "");
                string link = Utility.AttributeToString(backlogNode, "link", "");
                // Users pass through userMap; an unknown or unmapped user becomes an empty string.
                string userId = MapAttribute(backlogNode, "user", userMap);
                // Only the first occurrence sets the order: names A, B, A give A=0 and B=1.
                if (! sbiHash.ContainsKey (name))
                {
                    sbiHash[name] = sbiHash.Count;
                }
                while (historyNodes.MoveNext())
                {
                    XPathNavigator historyNode = historyNodes.Current;
                    // store sprint num, desc and user with each history entry
                    // we can then use the history entry more easily when writing them all out later as
                    // the only place these values aren't stored in the xml is the sprintBacklog node, not
                    // the history node
                    historyNode.CreateAttribute("", "sprint", "", sprintNum);
                    historyNode.CreateAttribute("", "desc", "", desc);
                    historyNode.CreateAttribute("", "user", "", userId);
                    historyNode.CreateAttribute("", "link", "", link);
                }
            }
        }

        /// <summary>
        /// Empty attribute gives ""; a null map returns the raw value; a key with a string value
        /// returns that value; anything else gives "".
        /// </summary>
        private string MapAttribute(XPathNavigator node, string attribute, Hashtable map)
        {
            string value = node.GetAttribute(attribute, "");
            if (value.Length > 0)
            {
                if (map == null)
                {
                    return value;
                }
                if (map.ContainsKey(value) && (map[value] as string) != null)
                {
                    return map[value] as string;
                }
            }
            return "";
        }

        /// <summary>
        /// Collects every sprintBacklog at any depth with exactly this name, cloned because the
        /// iterator's Current moves on each MoveNext.
        /// </summary>
        List<XPathNavigator> GetSprintBacklogNodes (string title)
        {
            List<XPathNavigator>  thenodes = new List<XPathNavigator>();
            XPathNodeIterator nodes = nav.Select ("//sprintBacklog");
            while (nodes.MoveNext())
            {
                XPathNavigator thisNode = nodes.Current;
                if (thisNode.GetAttribute("name", "") == title)
                {
                    thenodes.Add(thisNode.Clone());
                }
            }
            return thenodes;
        }
 
        /// <summary>
        /// Creates one work item per distinct sprint backlog name, saving one revision per history
        /// entry, then saves the final item with its plain title.
        /// </summary>
        private void AddSprintBacklogs()
        {
            WorkItemTypeCollection wits = project.WorkItemTypes;
            DictionaryEntry[] dic = new DictionaryEntry[sbiHash.Count];
            List<string> environments = new GlobalLists(wis, project).GetEnvironments(project.Name);
            sbiHash.CopyTo (dic,0);
            System.Array.Sort(dic, new HashComparer());  // use the index values stored in hash to sort the list
            foreach (DictionaryEntry de in dic)
            {
                string title = de.Key as string;
                string realTitle = GetTitle (title);
                // State starts at "Not Done" and carries over across entries and same-named nodes;
                // an entry without a state keeps the previous one.
                string state = "Not Done";
                WorkItem item = new WorkItem(wits[SPRINTBACKLOG]);
                string link = "";
                // Collects the distinct sprint numbers this item's history was written under.
                Hashtable sprintHash = new Hashtable();
                // All backlogs with the same name have their operations added as if for the same backlog
                foreach (XPathNavigator node in GetSprintBacklogNodes (title))
                {
                    XPathNodeIterator nodes = node.Select ("history");
                    string type = Utility.AttributeToString (node, "type", "Task");
                    string env = Utility.AttributeToString (node, "environment", "");
                    // These fields are set from each same-named node in turn, so the last node's
                    // values win.
                    item.Fields["Fendetra.VSTS.Scrum.SprintBacklogItemType"].Value = type;
                    if (type == "Bug")
                    {
                        item.Fields["Fendetra.VSTS.Scrum.Severity"].Value = Utility.AttributeToString (node, "severity", "3");
                        item.Fields["Microsoft.VSTS.Build.FoundIn"].Value = Utility.AttributeToString(node, "foundIn", "");
                        item.Fields["Microsoft.VSTS.Build.IntegrationBuild"].Value = Utility.AttributeToString(node, "fixedIn", "");
                        // The environment is written only when it appears in the project's
                        // environment list; otherwise the field keeps its value.
                        if (environments.Contains (env))
                        {
                            item.Fields["Fendetra.VSTS.Scrum.Build.Environment"].Value = Utility.AttributeToString(node, "environment", "");
                        }
                    }
                    AddChangesets (item, node);
                    // Each entry is written with the next entry's date as its end, skipping a pair
                    // where either date is missing, and the last entry is written with no end.
                    // Example: entries dated 10, 12 and 15 Aug give revisions 10–12, 12–15 and
                    // 15–.
                    if (nodes.MoveNext())
                    {
                        // Cloned so the saved position survives the iterator moving on.
                        XPathNavigator thisNode = nodes.Current.Clone();
                        DateTime? thisDate = Utility.AttributeToDate (thisNode, "date");
                        while (nodes.MoveNext())
                        {
                            XPathNavigator nextNode = nodes.Current;
                            DateTime? nextDate = Utility.AttributeToDate (nextNode, "date");
                            if (thisDate.HasValue && nextDate.HasValue) 
                            {
                                WriteHistory (item, thisNode, thisDate, nextDate, ref state, realTitle, sprintHash);
                            }
                            thisNode = nextNode.Clone ();
                            thisDate = nextDate;
                        }
                        WriteHistory (item, thisNode, thisDate, null, ref state, realTitle, sprintHash);
                        // The link comes from the node's last history entry, copied there by
                        // RecordBacklogs; a later same-named node with history overrides it.
                        link = Utility.AttributeToString (thisNode, "link", "");
                    }
                }
                counts[1] += sprintHash.Count; //So we get a count of all sprints, but do it once only
                item.Title = realTitle;
                try
                {
                    // The link is recorded only after a successful save, because item.Id is needed
                    // for it.
                    SaveWorkItem(item, "Adding Sprint Backlog: " + realTitle);
                    if (link.Length > 0)
                    {
                        AddBacklogLink(linksHash, link, item.Id);
                    }
                    RaiseProgressEvent();
                }
                catch
                {
                    AddPopulationError("Failed to add Sprint Backlog: " + realTitle);
                }
            }
        }

        /// <summary>
        /// Saves one revision from one history entry, reading the sprint, description, user and
        /// link that RecordBacklogs copied onto it.
        /// </summary>
        private void WriteHistory(WorkItem backlog, XPathNavigator thisNode, DateTime? thisDate, DateTime? nextDate, ref string state, string title, Hashtable sprintHash)
        {
            //  Example: <history date="2004-08-10 13:00" effort="72" work="80" state="InProgress" changesets="101|102|84"/>
            string sprint = Utility.AttributeToString(thisNode, "sprint", "");
            sprintHash[sprint] = null;
            state = Utility.AttributeToString (thisNode, "state", state);
            // Start and end prefixes come first, for example "<start> <end> Fix login"; a null
            // date adds nothing, and FixHistoryDates depends on this layout.
            backlog.Title = ToDateString(thisDate) + ToDateString(nextDate) + title;
            switch (deferredAction)
            {
                case DeferredAction.Normal: 
                    backlog.State = state;
                    backlog.Fields["Fendetra.VSTS.Scrum.SprintNumber"].Value = sprint;
                    break;
                case DeferredAction.Special:
                    // A deferred entry shows as "In Progress" with an empty sprint number.
                    backlog.State = (state == "Deferred") ? "In Progress" : state;
                    backlog.Fields["Fendetra.VSTS.Scrum.SprintNumber"].Value = (state == "Deferred") ? "" : sprint;
                    break;
            }
            backlog.Fields["System.Description"].Value = Utility.AttributeToString(thisNode, "desc", "");
            backlog.Fields["System.AssignedTo"].Value = Utility.AttributeToString(thisNode, "user", "");
            SetIntIfPresent(backlog.Fields["Fendetra.VSTS.Scrum.EstimatedEffort"], thisNode, "effort");
            SetIntIfPresent(backlog.Fields["Fendetra.VSTS.Scrum.WorkRemaining"], thisNode, "work");
            try
            {
                SaveWorkItem(backlog, "Adding Backlog History: " + title);
                counts[3]++;
                RaiseProgressEvent();
            }
            catch
            {
                AddPopulationError("Failed to add Backlog History: " + title);
            }
        }
              
        /// <summary>
        /// Saves each product backlog's history as revisions first, then adds links, changesets and
        /// its own effort; the final save uses the plain title, so FixHistoryDates leaves that
        /// revision alone.
        /// </summary>
        private void AddProductBacklogs(XPathNodeIterator nodes)
        {
            WorkItemTypeCollection wits = project.WorkItemTypes;
            string title = "";
            while (nodes.MoveNext())
            {
                try
                {
                    XPathNavigator thisNode = nodes.Current;
                    WorkItem item = new WorkItem(wits[PRODUCTBACKLOG]);
                    title = GetTitle(Utility.AttributeToString(thisNode, "name", "Unnamed"));
                    item.Fields["System.Description"].Value = Utility.AttributeToString(thisNode, "desc", "");
                    // The team goes through teamMap; an unmapped team leaves the field unset.
                    SetStringIfPresent(item.Fields["Fendetra.VSTS.Scrum.Team"], thisNode, "team", teamMap);
                    SetIntIfPresent(item.Fields["Fendetra.VSTS.Scrum.SprintNumber"], thisNode, "sprint");
                    SetIntIfPresent(item.Fields["Fendetra.VSTS.Scrum.RelativeValue"], thisNode, "value");
                    AddHistory(item, thisNode, title);
                    AddLinks(item, thisNode, linksHash);
                    AddChangesets(item, thisNode);
                    // Set after AddHistory so the product backlog's own effort replaces the last
                    // history entry's value.
                    SetIntIfPresent(item.Fields["Fendetra.VSTS.Scrum.EstimatedEffort"], thisNode, "effort");
                    item.Title = title;
                    SaveWorkItem(item, "Adding Product Backlog: " + title);
                    counts[2]++;
                    RaiseProgressEvent();
                }
                catch
                {
                    AddPopulationError("Failed to add Product Backlog '" + title + "'");
                }
            }
        }

        /// <summary>
        /// Traces start and end, and rethrows a failure wrapped with the message so each caller's
        /// catch can record it.
        /// </summary>
        private void SaveWorkItem(WorkItem item, string message)
        {
            Trace.WriteLine(message + ": started");
            try
            {
                item.Save();
            }
            catch (Exception exception)
            {
                Trace.WriteLine(message + ": threw an exception. Message=" + exception.Message);
                throw new Exception(message, exception);
            }
            Trace.WriteLine(message + ": completed ok");
        }

        private void SetIntIfPresent(Field field, XPathNavigator node, string attribute)
        {
            int? number = Utility.AttributeToInt(node, attribute);
            if (number != null)
            {
                field.Value = number;
            }
        }

        private void SetDateIfPresent(Field field, XPathNavigator node, string attribute)
        {
            DateTime? date = Utility.AttributeToDate(node, attribute);
            if (date != null)
            {
                // Example: with daysToShift 7, a start of 10 Aug is stored as 17 Aug.
                field.Value = ((DateTime)date).AddDays(daysToShift);
            }
        }

        /// <summary>
        /// Same mapping rules as MapAttribute, except that when there is no mapping the field is
        /// left unchanged instead of being set to "".
        /// </summary>
        private void SetStringIfPresent(Field field, XPathNavigator node, string attribute, Hashtable map)
        {
            string value = node.GetAttribute(attribute, "");
            if (value.Length > 0)
            {
                if (map == null)
                {
                    field.Value = value;
                }
                else if (map.ContainsKey(value) && (map[value] as string) != null)
                {
                    field.Value = map[value] as string;
                }
            }
        }

        /// <summary>
        /// The parameter shadows the project field; the two are the same when called from
        /// AddSprints.
        /// </summary>
        private void AddSprintRetros(Project project, XPathNavigator sprintNode)
        {
            WorkItemTypeCollection wits = project.WorkItemTypes;
            XPathNodeIterator nodes = sprintNode.Select("sprintRetrospective");
            string title = "";
            while (nodes.MoveNext())
            {
                try
                {
                    XPathNavigator thisNode = nodes.Current;
                    WorkItem retro = new WorkItem(wits[SPRINTRETRO]);
                    title = GetTitle(Utility.AttributeToString(thisNode, "name", "Unnamed"));
                    retro.Title = title;
                    retro.Fields["System.Description"].Value = Utility.AttributeToString(thisNode, "desc", "");
                    retro.Fields["Fendetra.VSTS.Scrum.RetrospectiveType"].Value = Utility.AttributeToString(thisNode, "type", "");
                    // counts[0] still holds the number of the sprint just added.
                    retro.Fields["Fendetra.VSTS.Scrum.SprintNumber"].Value = counts[0];
                    SetStringIfPresent(retro.Fields["Fendetra.VSTS.Scrum.Team"], thisNode, "team", teamMap);
                    SetStringIfPresent(retro.Fields["System.AssignedTo"], thisNode, "user", userMap);
                    SaveWorkItem(retro, "Adding Sprint Retrospective: " + title);
                    counts[4]++;
                    RaiseProgressEvent();
                }
                catch
                {
                    AddPopulationError("Failed to add Sprint Retrospective '" + title + "'");
                }
            }
        }

        /// <summary>
        /// Keeps one list of sprint backlog ids per product backlog name; an id already present is
        /// not added again.
        /// </summary>
        private void AddBacklogLink(Hashtable linksHash, string pbiName, int backlogId)
        {
            List<int> backlogs = linksHash[pbiName] as List<int>;
            if (backlogs == null)
            {
                backlogs = new List<int>();
            }
            if (!backlogs.Contains(backlogId))
            {
                backlogs.Add(backlogId);
            }
            linksHash[pbiName] = backlogs;
        }

        /// <summary>
        /// Writes a revision per history entry, using the following sibling's date as the end; an
        /// entry is skipped if its date is missing or if a following entry exists without a date.
        /// The last entry is written with its own date only.
        /// </summary>
        private void AddHistory(WorkItem backlog, XPathNavigator backlogNode, string title)
        {
            XPathNodeIterator nodes = backlogNode.Select("history");
            // State carries over from the previous entry when an entry has no state attribute.
            string state = "Not Done";
            while (nodes.MoveNext())
            {
                XPathNavigator thisNode = nodes.Current;
                XPathNavigator nextNode = thisNode.SelectSingleNode("following-sibling::history[1]");
                DateTime? thisDate = Utility.AttributeToDate (thisNode, "date");
                DateTime? nextDate = (nextNode == null) ? null : Utility.AttributeToDate (nextNode, "date");
                if (thisDate.HasValue && (nextNode == null || nextDate.HasValue))
                {
                    state = Utility.AttributeToString (thisNode, "state", state);
                    backlog.Title = ToDateString(thisDate) + ToDateString (nextDate) + title;
                    backlog.State = state;
                    SetIntIfPresent(backlog.Fields["Fendetra.VSTS.Scrum.EstimatedEffort"], thisNode, "effort");
                    SetIntIfPresent(backlog.Fields["Fendetra.VSTS.Scrum.WorkRemaining"], thisNode, "work");
                    try
                    {
                        SaveWorkItem(backlog, "Adding Backlog History: " + title);
                        counts[3]++;
                        RaiseProgressEvent();
                    }
                    catch
                    {
                        AddPopulationError("Failed to add Backlog History: " + title);
                    }
                }
            }
        }

        /// <summary>
        /// Adds a related link to each sprint backlog that named this product backlog; nothing is
        /// added if the name is empty or unreferenced.
        /// </summary>
        private void AddLinks(WorkItem backlog, XPathNavigator node, Hashtable linksHash)
        {
            string name = node.GetAttribute("name", "");
            if (name.Length > 0)
            {
                List<int> backlogs = linksHash[name] as List<int>;
                if (backlogs != null)
                {
                    foreach (int id in backlogs)
                    {
                        RelatedLink link = new RelatedLink(id);
                        backlog.Links.Add(link);
                    }
                }
            }
        }

        /// <summary>
        /// Moves title date prefixes into revision dates with two SQL updates on the
        /// TFSWorkItemTracking database.
        /// </summary>
        private void FixHistoryDates()
        {
            string constring = "Data Source=" + server + ";" + "Initial Catalog=TFSWorkItemTracking;" +
                "Trusted_Connection=Yes;";
            // Matches titles with '-' at positions 5 and 8 and ':' at 14, converts the first 19
            // characters with style 120 (yyyy-mm-dd hh:mi:ss) and drops the first 20.
            string set = " = CONVERT(datetime, SUBSTRING(Title, 1, 19),120), Title = SUBSTRING(Title, 21, 1000) " +
            "WHERE (SUBSTRING(Title, 5, 1) = '-') AND (SUBSTRING(Title, 8, 1) = '-') AND (SUBSTRING(Title, 14, 1) = ':')";
            string cdCommandStr = "UPDATE WorkItemsWere SET [Changed Date]" + set;
            // Must run after the Changed Date update: "2004-08-10 13:00:00 2004-08-12 09:00:00 Fix
            // login" first sets Changed Date and leaves "2004-08-12 09:00:00 Fix login", then this
            // sets Revised Date and leaves "Fix login".
            string rdCommandStr = "UPDATE WorkItemsWere SET [Revised Date]" + set;
            string errorString = "";
            int failed = 0;
            using (SqlConnection thisConnection = new SqlConnection(constring))
            {
                thisConnection.Open();
                try
                {
                    SqlCommand cdCommand = new SqlCommand(cdCommandStr, thisConnection);
                    SqlCommand rdCommand = new SqlCommand(rdCommandStr, thisConnection);
                    RaiseMessageEvent("Fixing history dates via SQL update");
                    int cdResult = cdCommand.ExecuteNonQuery();
                    int rdResult = rdCommand.ExecuteNonQuery();
                    // Failures are counted as saved history revisions minus the rows the first
                    // update changed; if either update throws, every revision is counted as
                    // failed.
                    failed = counts[3] - cdResult;
                }
                catch (Exception exception)
                {
                    failed = counts[3];
                    errorString = exception.Message;
                }
                thisConnection.Close();
            }
            if (failed > 0)
            {
                AddPopulationError("Error when updating via SQL: " + failed.ToString() + " records not updated. " + errorString);
            }
        }

        /// <summary>
        /// Shifts by daysToShift, converts to UTC, then formats with a trailing space; a null date
        /// gives "" so no prefix is added.
        /// </summary>
        private string ToDateString(DateTime? nullableDate)
        {
            if (nullableDate != null)
            {
                DateTime date = ((DateTime)nullableDate).AddDays(daysToShift);
                return date.ToUniversalTime().ToString(Resources.DateFormatyyyyMMdd_HHmmss + " ");
            }
            else
            {
                return "";
            }
        }

        private void AddPopulationError(string error)
        {
            populationErrors.Add(error);

        }
   
        #endregion

        /// <summary>
        /// Sorts DictionaryEntry items by their int Value in ascending order; a Value that is not
        /// an int makes the cast throw.
        /// </summary>
        public class HashComparer : System.Collections.IComparer
        {
            int IComparer.Compare(Object x, Object y)
            {
                int xv = (int)((DictionaryEntry)x).Value;
                int yv = (int)((DictionaryEntry)y).Value;
                if (xv < yv)
                {
                    return -1;
                }
                if (xv > yv)
                {
                    return 1;
                }
                else
                {
                    return 0;
                }
            }
        }
    }

}
