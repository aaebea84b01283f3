/*
 * Supplies MsfExporter with the queries and type rules for a template whose product backlog items
 * are Scenario and Quality of Service Requirement. Only Task revisions read real remaining and
 * completed work. Bug and Risk get fixed notional hours, and only Bug, Task and Risk are accepted
 * as related items.
 */
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace ComponentLibrary
{
    public class MsfAgileExporter : MsfExporter
    {

        public MsfAgileExporter(Project project, WorkItemStore wis)
        :base(project, wis) {}

        /// <summary>
        /// The base constructor calls this before running any query. Each string begins with "'"
        /// because the base where clause stops inside the open project-name literal.
        /// </summary>
        protected override void SetQueries()
        {
            query1 = select + where + "' and ([System.WorkItemType] = 'Scenario' or [System.WorkItemType] = 'Quality of Service Requirement')";
            query3 = select + where + "' and ([System.WorkItemType] = 'Bug' or [System.WorkItemType] = 'Risk' or [System.WorkItemType] = 'Task') and [System.IterationId] = ";
            query4 = select + where + "' and ([System.WorkItemType] = 'Bug' or [System.WorkItemType] = 'Risk' or [System.WorkItemType] = 'Task')";
            query5 = select + where + "' and [System.WorkItemType] = 'XXX' and [System.IterationId] = ";
        }

        protected override bool ItemHasWorkFields(string name)
        {
            return name == "Task";
        }

        protected override bool ItemNeedsNotionalWork(string name)
        {
            return name == "Bug" || name == "Risk";
        }

        public override bool RelatedItemOk(string type)
        {
            return type == "Bug" || type == "Task" || type == "Risk";
        }

    }
}
