/*
 * Exports items from a template that has its own Sprint, Sprint Backlog Item and Sprint
 * Retrospective Item types plus custom scrum fields. Unlike MsfExporter, it reads sprint dates,
 * sprint numbers, work and effort straight from fields instead of deriving them. The constructor
 * builds six queries and runs the four without a sprint filter. The Fill methods copy fields into
 * XML attributes and add a pipe-joined list of linked changesets where any exist.
 */
using System;

using Microsoft.TeamFoundation.WorkItemTracking.Client;
using System.Xml;

namespace ComponentLibrary
{
    public class ScrumExporter : Exporter
    {

        public ScrumExporter(Project project, WorkItemStore wis)
        {
            this.project = project;
            this.wis = wis;

            // The select also pulls the sprint number, start and end columns for every query.
            select = "Select ID,Title,[Fendetra.VSTS.Scrum.SprintNumber],[Fendetra.VSTS.Scrum.SprintStart],[Fendetra.VSTS.Scrum.SprintEnd]";
            where = " from WorkItems where [System.TeamProject] = '" + (project.Name ?? "").Replace("'", "''") + "'";

            query1 = select + where + " and [System.WorkItemType] = 'Product Backlog Item'";
            query2 = select + where + " and [System.WorkItemType] = 'Sprint'";
            // query3 and query5 end in "= " so that a sprint number can be appended.
            query3 = select + where + " and [System.WorkItemType] = 'Sprint Backlog Item' and [Fendetra.VSTS.Scrum.SprintNumber] = ";
            query4 = select + where + " and [System.WorkItemType] = 'Sprint Backlog Item'";
            query5 = select + where + " and [System.WorkItemType] = 'Sprint Retrospective Item' and [Fendetra.VSTS.Scrum.SprintNumber] = ";
            query6 = select + where + " and [System.WorkItemType] = 'Sprint Retrospective Item'";

            store = project.Store;
            productBackLogs = store.Query(query1);
            sprints = store.Query(query2);
            sprintBackLogs = store.Query(query4);
            sprintRetrospectiveItems = store.Query(query6);
        }

        /// <summary>
        /// Makes the base ExtractCountTotals callable from outside. Counts then returns the base
        /// counts array itself, not a copy.
        /// </summary>
        public void ExtractCountTotals()
        {
            base.ExtractCountTotals();
        }

        public int[] Counts
        {
            get { return this.counts; }
        }

        protected override void FillSprintBacklog(XmlElement backlog, WorkItem item)
        {
            // Microsoft have yet to fix the ISntType fields when used here.
            string backlogType = item.Fields["Fendetra.VSTS.Scrum.SprintBacklogItemType"].Value as string;

            backlog.SetAttribute("name", GetTitle(item));
            SetStringAttribute(backlog, "desc", item.Fields["System.Description"].Value);
            SetStringAttribute(backlog, "user", item.Fields["System.AssignedTo"].Value);
            SetStringAttribute(backlog, "type", backlogType);

            // Only Bug items get the severity, found-in, fixed-in and environment attributes.
            if (backlogType == "Bug")
            {
                SetStringAttribute(backlog, "severity", item.Fields["Fendetra.VSTS.Scrum.Severity"].Value);
                SetStringAttribute(backlog, "foundIn", item.Fields["Microsoft.VSTS.Build.FoundIn"].Value);
                SetStringAttribute(backlog, "fixedIn", item.Fields["Microsoft.VSTS.Build.IntegrationBuild"].Value);
                SetStringAttribute(backlog, "environment", item.Fields["Fendetra.VSTS.Scrum.Build.Environment"].Value);
            }

            AddChangesetsAttribute(backlog, item);

        }

        /// <summary>
        /// Collects the LinkedArtifactUri of each external link of type "Fixed in Changeset". Two
        /// links give "uri1|uri2|" before the pipes are trimmed, and with no such link no attribute
        /// is written.
        /// </summary>
        private void AddChangesetsAttribute(XmlElement backlog, WorkItem item)
        {
            string changesetsAttribValue = "";
            foreach (Link link in item.Links)
            {
                ExternalLink externalLink = link as ExternalLink;
                if (externalLink != null && externalLink.ArtifactLinkType.Name == "Fixed in Changeset")
                {
                    changesetsAttribValue = changesetsAttribValue + externalLink.LinkedArtifactUri + "|";
                }
            }

            if (changesetsAttribValue.Length > 0)
            {
                SetStringAttribute(backlog, "changesets", changesetsAttribValue.Trim('|'));
            }




        }

        protected override void FillProductBacklog(XmlElement backlog, WorkItem item)
        {
            backlog.SetAttribute("name", GetTitle(item));
            SetStringAttribute(backlog, "desc", item.Fields["System.Description"].Value);
            SetStringAttribute(backlog, "team", item.Fields["Fendetra.VSTS.Scrum.Team"].Value);
            SetIntAttribute(backlog, "value", item.Fields["Fendetra.VSTS.Scrum.RelativeValue"].Value);
            SetIntAttribute(backlog, "sprint", item.Fields["Fendetra.VSTS.Scrum.SprintNumber"].Value);

            AddChangesetsAttribute(backlog, item);

        }

        protected override int FillSprint(XmlElement sprint, WorkItem item)
        {
            // The value is unboxed directly, so the sprint number field must hold a value.
            int sprintNo = (int)item.Fields["Fendetra.VSTS.Scrum.SprintNumber"].Value;
            sprint.SetAttribute("name", GetTitle(item));
            SetStringAttribute(sprint, "desc", item.Fields["System.Description"].Value);
            SetDateAttribute(sprint, "start", item.Fields["Fendetra.VSTS.Scrum.SprintStart"].Value);
            SetDateAttribute(sprint, "end", item.Fields["Fendetra.VSTS.Scrum.SprintEnd"].Value);
            SetIntAttribute(sprint, "capacity", item.Fields["Fendetra.VSTS.Scrum.Capacity"].Value);
            AddChangesetsAttribute(sprint, item);

            return sprintNo;
        }

        protected override void FillHistory(XmlElement history, Revision revision, string forceState)
        {
            SetDateAttribute(history, "date", revision.Fields["System.ChangedDate"].Value);
            // Work and effort are read from each revision, so no per-item precomputation like
            // MsfExporter's Precheck is needed.
            SetIntAttribute(history, "work", revision.Fields["Fendetra.VSTS.Scrum.WorkRemaining"].Value);
            SetIntAttribute(history, "effort", revision.Fields["Fendetra.VSTS.Scrum.EstimatedEffort"].Value);
            SetStringAttribute(history, "state", revision.Fields["System.State"].Value);

        }

        public override bool RelatedItemOk(string type)
        {
            // Only Sprint Backlog Item counts as a related item here.
            return type == "Sprint Backlog Item";
        }

    }

}
