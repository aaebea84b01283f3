/*
 * Supplies MsfExporter with the queries and type rules for a template whose product backlog items
 * are Change Request and Requirement, and whose sprint backlog items are Bug, Issue, Review, Risk
 * and Task. Bug, Risk and Task read real work fields, while Issue and Review get notional hours.
 * States map to Not Done, In Progress or Done by a simpler rule than the base one, except for
 * Review items.
 */
using System;

using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace ComponentLibrary
{
    public class MsfCmmiExporter : MsfExporter
    {

        public MsfCmmiExporter(Project project, WorkItemStore wis)
        :base(project, wis) {}

        protected override void SetQueries()
        {
            query1 = select + where + "' and ([System.WorkItemType] = 'Change Request' or [System.WorkItemType] = 'Requirement')";
            query4 = select + where + "' and ([System.WorkItemType] = 'Bug' or [System.WorkItemType] = 'Issue' or [System.WorkItemType] = 'Review' or [System.WorkItemType] = 'Risk' or [System.WorkItemType] = 'Task')";
            // The trailing "= " leaves an iteration id to be appended to query4's type filter.
            query3 = query4 + " and [System.IterationId] = ";
            query5 = select + where + "' and [System.WorkItemType] = 'XXX' and [System.IterationId] = ";
        }

        protected override bool ItemHasWorkFields(string name)
        {
            return name == "Bug" || name == "Risk" || name == "Task";
        }

        protected override bool ItemNeedsNotionalWork(string name)
        {
            return name == "Issue" || name == "Review";
        }

        /// <summary>
        /// Example: Proposed gives Not Done, Closed gives Done, and Active or Resolved give In
        /// Progress whatever workedOn is. A Review item uses the base mapping instead, where Active
        /// depends on workedOn.
        /// </summary>
        protected override string TranslateState(string state, bool workedOn, string itemName)
        {
            if (itemName == "Review")
            {
                return base.TranslateState(state, workedOn, itemName);
            }

            switch (state)
            {
                case "Proposed": return "Not Done";
                case "Closed": return "Done";
                default: return "In Progress";
            }

        }

        public override bool RelatedItemOk(string type)
        {
            return type == "Bug" || type == "Task" || type == "Risk" || type == "Issue" || type == "Review";
        }

    }
}
