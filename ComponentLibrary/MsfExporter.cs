/*
 * Exports items from templates that have no sprint work item type by building sprints from the
 * iteration paths of sprint backlog items. The constructor lets the subclass's SetQueries build
 * the query strings, runs the product and sprint backlog queries, and then calls
 * BuildPseudoSprints. That method groups backlog items by iteration path and encodes each group's
 * date span and id into the Description of an unsaved WorkItem, which FillSprint later decodes.
 * Precheck walks one item's revisions to fill per-revision work, effort and state arrays, and
 * FillHistory reads them back in revision order through historyCount. Subclasses decide which
 * types have real or notional work and how states are named.
 */
using System;
using System.Collections.Generic;

using Microsoft.TeamFoundation.WorkItemTracking.Client;
using System.Xml;
using System.Collections;

namespace ComponentLibrary
{
    public class MsfExporter : Exporter
    {

        /// <summary>
        /// These per-revision arrays hold only the most recently prechecked item. Precheck must
        /// therefore run for an item before its history rows are filled.
        /// </summary>
        protected int?[] workRemaining;
        protected int?[] estimatedEffort;
        protected string[] historyState;
        protected int historyCount;
        /// <summary>
        /// Holds the date span and iteration id of one iteration path. It round-trips through a
        /// string of the form earliest|latest|id, with the dates written as dd-MMM-yyyy.
        /// </summary>
        private class SprintData
        {
            public DateTime earliest;
            public DateTime latest;
            public int sprintNo;
            
            public SprintData()
            {
            }

            /// <summary>
            /// Expects exactly what ToString writes: parts 0 and 1 are dates and part 2 is the id.
            /// Both directions use the current culture's month names.
            /// </summary>
            public SprintData(string concat)
            {
                string[] bits = concat.Split('|');
                earliest = DateTime.Parse(bits[0]);
                latest = DateTime.Parse(bits[1]);
                sprintNo = Int32.Parse(bits[2]);
            }

            /// <summary>
            /// Only the day is kept, so after a round trip both dates fall at midnight.
            /// </summary>
            public override string ToString()
            {
                return earliest.ToString("dd-MMM-yyyy") + "|"
                     + latest.ToString("dd-MMM-yyyy") + "|"
                     + sprintNo;
            }

        }
        /// <summary>
        /// The constructor assigns this list to sprints before BuildPseudoSprints fills it, so
        /// sprints sees the added items through the same reference.
        /// </summary>
        protected List<WorkItem> pseudoSprints = new List<WorkItem>();
        /// <summary>
        /// Nothing is ever added to this list, so sprintRetrospectiveItems is empty for these
        /// exporters.
        /// </summary>
        protected List<WorkItem> emptyCollection = new List<WorkItem>();
        
        public MsfExporter(Project project, WorkItemStore wis)
        {
            this.project = project;
            this.wis = wis;

            select = "Select ID,Title";
            where = " from WorkItems where [System.TeamProject] = '" + (project.Name ?? "").Replace("'", "''");
            // This is a virtual call from the constructor. The override runs before the subclass
            // constructor body, so it can rely only on fields set above.
            SetQueries();

            store = project.Store;
            productBackLogs = store.Query(query1);
            sprints = pseudoSprints;
            // BuildPseudoSprints reads sprintBackLogs, so this query must run before that call.
            sprintBackLogs = store.Query(query4);
            sprintRetrospectiveItems = emptyCollection;

            BuildPseudoSprints();

        }

        protected virtual void SetQueries()
        {
        }

        protected override void FillSprintBacklog(XmlElement backlog, WorkItem item)
        {
            string backlogType = (string)item.Fields["System.WorkItemType"].Value;
            // Risk and Issue become Impediment, Review becomes Task, and every other type passes
            // through unchanged.
            string msfType = backlogType == "Risk" || backlogType == "Issue"
                           ? "Impediment" : backlogType == "Review" ? "Task" : backlogType;
            backlog.SetAttribute("name", GetTitle(item));
            SetStringAttribute(backlog, "desc", item.Fields["System.Description"].Value);
            SetStringAttribute(backlog, "user", item.Fields["System.AssignedTo"].Value);
            SetStringAttribute(backlog, "type", msfType);
        }

        protected override void FillProductBacklog(XmlElement backlog, WorkItem item)
        {
            backlog.SetAttribute("name", GetTitle(item));
            SetStringAttribute(backlog, "desc", item.Fields["System.Description"].Value);
        }

        protected override void FillHistory(XmlElement history, Revision revision, string forceState)
        {
            SetDateAttribute(history, "date", revision.Fields["System.ChangedDate"].Value);
            // historyCount advances only when forceState is null. A call with a forced state
            // leaves the index where it was.
            SetIntAttribute(history, "work", workRemaining[historyCount]);
            SetIntAttribute(history, "effort", estimatedEffort[historyCount]);
            SetStringAttribute(history, "state",
                                            forceState == null ? historyState[historyCount++]
                                                               : forceState);
        }

        /// <summary>
        /// Example: two items in the same path, first changed on days 3 and 5 and last changed on
        /// days 8 and 6, give earliest day 3 and latest day 8. The sprint number is the IterationId
        /// of whichever item was seen first.
        /// </summary>
        protected void BuildPseudoSprints()
        {
            Hashtable table = new Hashtable();
            foreach (WorkItem workItem in sprintBackLogs)
            {
                // Index 0 is taken as the earliest revision and the last index as the latest,
                // which gives the item's first and last change dates.
                int lastRevision = workItem.Revisions.Count;
                Revision first = workItem.Revisions[0];
                Revision last = workItem.Revisions[lastRevision-1];
                DateTime start = (DateTime)first.Fields["System.ChangedDate"].Value;
                DateTime end = (DateTime)last.Fields["System.ChangedDate"].Value;
                SprintData sprintData = (SprintData)table[workItem.IterationPath];
                if (sprintData == null)
                {
                    sprintData = new SprintData();
                    sprintData.earliest = start;
                    sprintData.latest = end;
                    sprintData.sprintNo = workItem.IterationId;
                }
                else
                {
                    sprintData.earliest = start < sprintData.earliest ? start : sprintData.earliest;
                    sprintData.latest = end > sprintData.latest ? end : sprintData.latest;
                }
                // Only needed for a new entry; an existing entry has already been updated in
                // place.
                table[workItem.IterationPath] = sprintData;
            }
            // Hashtable enumeration order is unspecified, so the pseudo-sprints come out in no
            // particular date or id order.
            foreach (DictionaryEntry sprint in table)
            {
                // This item is never saved; it only carries the path as Title and the encoded
                // SprintData as Description.
                WorkItem item = new WorkItem(project.WorkItemTypes[0]);
                SprintData sprintData = (SprintData)sprint.Value;
                item.Title = sprint.Key.ToString();
                item.Description = sprintData.ToString();
                pseudoSprints.Add(item);
            }
        }

        protected override int FillSprint(XmlElement sprint, WorkItem item)
        {
            // Returns the IterationId that BuildPseudoSprints stored as the sprint number.
            SprintData sprintData = new SprintData((string)item.Fields["System.Description"].Value);
            sprint.SetAttribute("name", GetTitle(item));
            SetDateAttribute(sprint, "start", sprintData.earliest);
            SetDateAttribute(sprint, "end", sprintData.latest);
            return sprintData.sprintNo;
        }

        /// <summary>
        /// Rebuilds the per-revision arrays for one item and returns true when its first revision
        /// maps to In Progress. wasWorkedOn is true from the second revision onward, or on any
        /// revision whose completed work is positive.
        /// </summary>
        protected override bool Precheck(WorkItem item)
        {
            bool wasWorkedOn;
            int revisionCount = item.Revisions.Count;
            int icount = 0;

            int? prevWorkRemaining = null;
            string lastState = null;

            historyCount = 0;
            workRemaining = new int?[revisionCount];
            estimatedEffort = new int?[revisionCount];
            historyState = new string[revisionCount];
            foreach (Revision revision in item.Revisions)
            {
                wasWorkedOn = lastState != null;
                lastState = (string)revision.Fields["System.State"].Value;
                if (ItemHasWorkFields(item.Type.Name))
                {
                    int? remainingWork = GetWork(revision, "Microsoft.VSTS.Scheduling.RemainingWork");
                    int? completedWork = GetWork(revision, "Microsoft.VSTS.Scheduling.CompletedWork");
                    wasWorkedOn |= completedWork != null && completedWork > 0;
                    // Estimated effort is the first non-null remaining work, repeated for every
                    // later revision. Example: remaining work of 8, 5 and 0 gives effort of 8, 8
                    // and 8.
                    if (prevWorkRemaining == null)
                    {
                        prevWorkRemaining = remainingWork;
                    }
                    workRemaining[icount] = remainingWork;
                    estimatedEffort[icount] = prevWorkRemaining;

                }
                else if (ItemNeedsNotionalWork(item.Type.Name))
                {
                    // Hours come from the base class by type; any type other than Issue or Review
                    // gets bugHours. A Closed revision reports zero remaining work.
                    int hours = item.Type.Name == "Issue" ? issueHours : item.Type.Name == "Review" ? reviewHours : bugHours;
                    workRemaining[icount] = lastState == "Closed" ? 0 : hours;
                    estimatedEffort[icount] = hours;
                }

                historyState[icount++] = TranslateState(lastState, wasWorkedOn, item.Type.Name);
            }

            // Fiddle to keep an MSF-style gantt chart happy - need a day with work done to complete Active state
            for (int i = 0; i < revisionCount-1; i++)
            {
                // Example: Not Done followed by Done becomes In Progress followed by Done. Each
                // match changes only index i.
                if (historyState[i] == "Not Done" && historyState[i+1] == "Done")
                {
                    historyState[i] = "In Progress";
                }
            }

            // With the base mapping, this holds when the first state is Resolved, or Active with
            // positive completed work.
            return historyState[0] == "In Progress";

        }

        private int? GetWork(Revision revision, string fieldName)
        {
            // In MSF, Estimated Effort is the same as the first Remaining Work number.
            // This is only used for the Sprint Burndown graphs
  
            object work =revision.Fields[fieldName].Value;
            // The work fields hold doubles, and the cast truncates, so 2.9 hours becomes 2.
            return work == null ? (int?)null : (int) ((double) work);
        }


        protected virtual string TranslateState(string state, bool workedOn, string itemName)
        /// Because some VSTS process templates don't use the first and last state values
        /// in the list as "not started" and "closed", we attempt to define an acceptable
        /// mapping here.
        {
            // Active depends on workedOn, and Resolved always gives In Progress. Any other state,
            // including null, counts as Done.
            switch (state)
            {
                case "Active":
                {
                    return workedOn ? "In Progress" : "Not Done";
                }

                case "Resolved":
                {
                    return "In Progress";
                }

                default:
                {
                    return "Done";
                }
            }
        }

        protected virtual bool ItemHasWorkFields(string name)
        /// If a work item contains both RemainingWork and CompletedWork fields, 
        /// it must return true
        {
            return false;
        }

        /// <summary>
        /// Subclasses return true for types that lack work fields but should still report fixed
        /// hours from Precheck.
        /// </summary>
        protected virtual bool ItemNeedsNotionalWork(string name)
        {
            return false;
        }

    }
}
