/*
 * Turns a work item's revisions into History records, each tagged with the supplied backlog id and
 * carrying that revision's state, changed date and remaining work. Compare orders records by date,
 * so lists gathered from several backlogs can be sorted into one timeline.
 */
using System;
using System.Collections.Generic;
using Microsoft.TeamFoundation.Common;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace ComponentLibrary
{
    class History
    {
        private int id;
        private int work;
        private DateTime date;
        private string state;

        public static List<History> GetHistories(int backlogId, RevisionCollection revisions)
        {
            List<History> list = new List<History>();
            History history;

            foreach (Revision revision in revisions)
            {
                // Unboxing a null ChangedDate or WorkRemaining throws NullReferenceException, so
                // that revision is skipped. A null state alone is kept, because casting null to
                // string doesn't throw.
                try
                {
                    history = new History();
                    history.state = (string)revision.Fields["System.State"].Value;
                    history.id = backlogId;
                    history.date = (DateTime)revision.Fields["System.ChangedDate"].Value;
                    history.work = (int)revision.Fields["Fendetra.VSTS.Scrum.WorkRemaining"].Value;
                    list.Add(history);
                }
                catch (NullReferenceException) { } // null state
            }
            return list;
        }

        // allows sorting on date to arrange the histories in order
        public static int Compare(History hist1, History hist2)
        {
            // Its signature matches Comparison<History>, so it can be passed to List.Sort for
            // ascending date order.
            return hist1.Date.CompareTo(hist2.Date);
        }

        public int BacklogId
        {
            get { return id; }
            set { id = value; }
        }

        public int WorkRemaining
        {
            get { return work; }
            set { work = value; }
        }

        public DateTime Date
        {
            get { return date; }
            set { date = value; }
        }

        public string State
        {
            get { return state; }
            set { state = value; }
        }
    }
}
