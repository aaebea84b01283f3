using System;
using System.Collections;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Microsoft.TeamFoundation.Common;
using System.Collections.Generic;
using System.Xml;
using ComponentLibrary.Properties;

namespace ComponentLibrary
{
   /// <summary>
   /// Base exporter for every process template. Subclasses fill the queries, collections and store,
   /// and override the Fill methods. The counts slots used here are: 0 sprints, 1 sprint backlogs,
   /// 2 product backlogs, 3 history entries, 4 retrospectives, 5 to 7 and 9 collection totals, 8
   /// revision total.
   /// </summary>
   public class Exporter : Mover
   {
      /// <summary>
      /// Of these queries, only query3 and query5 are read here; the sprint id from FillSprint is
      /// appended to each to select that sprint's backlogs and retrospectives.
      /// </summary>
      protected string select;
      protected string where;
      protected string query1;
      protected string query2;
      protected string query3;
      protected string query4;
      protected string query5;
      protected string query6;

      protected WorkItemStore store;
      protected ICollection sprints;
      protected ICollection sprintBackLogs;
      protected ICollection productBackLogs;
      protected ICollection sprintRetrospectiveItems;

      // these are a kind of artificial setting; they can be set by the calling program
      // to control the determination of the state of the item at the export. They force
      // state values to be written rather than derived from the history of changes
      protected int bugHours;
      /// <summary>
      /// These setters are write-only; only subclass code can read the values.
      /// </summary>
      protected int issueHours;
      protected int reviewHours;


      public ICollection Sprints
      {
         get { return this.sprints; }
      }

      public ICollection SprintBackLogs
      {
         get { return this.sprintBackLogs; }
      }

      public ICollection ProductBackLogs
      {
         get { return this.productBackLogs; }
      }

      public ICollection SprintRetrospectiveItems
      {
         get { return this.sprintRetrospectiveItems; }
      }

      // the worker, which creates the exporter for the process template
      public static Exporter Create(TeamProject teamProject)
      {
         Project project = teamProject.Project;
         WorkItemStore store = teamProject.Wis;

         switch (teamProject.Type)
         {
            case TeamProject.ProjectType.Scrum: return new ScrumExporter(project, store);
            case TeamProject.ProjectType.MSF_Agile: return new MsfAgileExporter(project, store);
            case TeamProject.ProjectType.MSF_CMMI: return new MsfCmmiExporter(project, store);
         }

         // Any other project type gives null, so callers must check before use.
         return null;
      }

      public int BugHours
      {
         set
         {
            this.bugHours = value;
         }
      }

      public int IssueHours
      {
         set
         {
            this.issueHours = value;
         }
      }

      public int ReviewHours
      {
         set
         {
            this.reviewHours = value;
         }
      }

      // the export tool allows a date stamp to be applied to the archive. This method determines
      // the last change in the product and sprint backlogs in order to set the default date stamp
      public DateTime? GetLastRevision()
      {
         // Stays null when both collections are empty or no item has a ChangedDate.
         DateTime? highestDate = null;

         // find the last updated sprint item date
         TestRevisionDates(sprintBackLogs, ref highestDate);

         // compare the last update sprint date with the product backlog
         TestRevisionDates(productBackLogs, ref highestDate);


         return highestDate;
      }

      private void TestRevisionDates(ICollection items, ref DateTime? highest)
      {
         Revision revision;
         object value;
         DateTime date;

         foreach (WorkItem item in items)
         {
            // The latest revision holds the item's most recent ChangedDate.
            revision = item.Revisions[item.Revisions.Count - 1];
            value = revision.Fields["System.ChangedDate"].Value;
            if (value != null)
            {
               date = (DateTime)value;
               // The explicit null test is needed because comparing against a null DateTime? is
               // false, so the first date would never be taken.
               highest = highest == null || highest < date ? date : highest;
            }
         }
      }

      public void WriteToFile(string filename, DateTime? datestamp)
      {
         // this method writes the XML data as a file
         XmlDocument dom = new XmlDocument();
         FillDom(dom, datestamp);
         dom.Save(filename);

         RaiseSuccessEvent();
      }

      public void WriteToDom(XmlDocument dom, DateTime? datestamp)
      {
         // this method writes the XML data as a DOM, which can be synchronized later
         FillDom(dom, datestamp);

         RaiseSuccessEvent();
      }

      private void FillDom(XmlDocument dom, DateTime? datestamp)
      {
         // Built before the sprint loop. AppendBacklogs removes each backlog it writes under a
         // sprint, so whatever is left at the end is an orphan. Keys are titles, so two backlogs
         // with the same title share one entry unless UseIdPrefix was called first.
         Hashtable sbackHash = FillBacklogHash(sprintBackLogs);
         Hashtable linksHash = new Hashtable();

         // drill into the collections and write out the XML
         dom.LoadXml("<fendetra/>");
         XmlElement root = dom.DocumentElement;
         if (datestamp != null)
         {
            root.SetAttribute("datestamp", datestamp.Value.ToString("yyyy-MM-dd"));
         }

         // Totals and revision counts are reported before any element is written, so progress can
         // be shown against them.
         ExtractCountTotals();

         // product backlog
         foreach (WorkItem item in productBackLogs)
         {
            XmlElement backlog = dom.CreateElement("productBacklog");
            counts[2]++;
            root.AppendChild(backlog);

            FillProductBacklog(backlog, item);
            AppendHistory(dom, backlog, item);

            BuildLinksHash(linksHash, item);

            // an optional progress report. Used in this case for the console
            RaiseProgressEvent();
         }

         // sprint archive
         foreach (WorkItem item in sprints)
         {
            XmlElement sprint = dom.CreateElement("sprint");
            counts[0]++;
            root.AppendChild(sprint);

            int sprintID = FillSprint(sprint, item);

            AppendBacklogs(dom, sprint, store.Query(query3 + sprintID), linksHash, sbackHash);
            AppendRetrospectives(dom, sprint, store.Query(query5 + sprintID));

            // an optional progress report. Used in this case for the console
            RaiseProgressEvent();
         }

         // Must run after every sprint has removed its own backlogs from sbackHash.
         AppendOrphans(dom, root, sbackHash, linksHash);

      }

      // helpers ================================================================================

      protected void ExtractCountTotals()
      {
         // the ICollection type has a Count property that is used to report total number of
         // items in the collection. The SprintRevisions, SbackRevisions etc properties, however,
         // need to be counted indirectly
         counts[5] = sprints.Count;
         counts[6] = sprintBackLogs.Count;
         counts[7] = productBackLogs.Count;
         counts[9] = sprintRetrospectiveItems.Count;

         RaiseProgressEvent();

         CountRevisions(sprints);
         CountRevisions(sprintBackLogs);
         CountRevisions(productBackLogs);
         CountRevisions(sprintRetrospectiveItems);
      }

      private Hashtable FillBacklogHash(ICollection items)
      {
         Hashtable ht = new Hashtable();
         foreach (WorkItem item in items)
         {
            // With duplicate keys, the last item's id wins.
            ht[GetTitle(item)] = item.Id.ToString();
         }
         return ht;
      }

      private void CountRevisions(ICollection items)
      {
         foreach (WorkItem item in items)
         {
            counts[8] += item.Revisions.Count;

            // an optional progress report. Used in this case for the console
            RaiseProgressEvent();
         }
      }

      // convert a MSTS datatime value to a string with a particular format
      protected void SetDateAttribute(XmlElement elem, string attribute, object date)
      {
         if (date != null)
         {
            // Midnight times are trimmed to the date alone, for example 2007-03-05 00:00:00
            // becomes 2007-03-05. This relies on the format giving a 10-character date followed by
            // the time.
            string dateString = ((DateTime)date).ToString(Resources.DateFormatyyyyMMdd_HHmmss);
            if (dateString.Substring(10) == " 00:00:00")
            {
               dateString = dateString.Substring(0, 10);
            }
            elem.SetAttribute(attribute, dateString);
         }
      }

      protected void SetIntAttribute(XmlElement elem, string attribute, object intobj)
      {
         // only do a write if the object is not null
         if (intobj != null)
         {
            // Unboxing cast; the value must be a boxed int.
            elem.SetAttribute(attribute, ((int)intobj).ToString());
         }
      }

      protected void SetStringAttribute(XmlElement elem, string attribute, object strobj)
      {
         // only do a write if the object is not null
         if (strobj != null)
         {
            string str = strobj as string;
            if (str.Length > 0)
            {
               // Empty strings are not written, so the attribute is absent rather than empty.
               elem.SetAttribute(attribute, str);
            }
         }
      }

      private void AppendBacklogs(XmlDocument dom, XmlElement sprint, WorkItemCollection items,
                           Hashtable linksHash, Hashtable sbackHash)
      {
         string title;

         foreach (WorkItem item in items)
         {
            title = GetTitle(item);

            // append the backlog item
            AppendBacklog(dom, sprint, item, linksHash);

            // remove from the supplied hash so that at the end of the processing, we can append
            // remaining backlogs to the XML. This ensures that we output sprint backlogs that are
            // associated with a sprint but not actually linked to a backlog item
            if (sbackHash.Contains(title))
            {
               sbackHash.Remove(title);
            }

            // an optional progress report. Used in this case for the console
            RaiseProgressEvent();
         }
      }

      private void AppendBacklog(XmlDocument dom, XmlElement parent, WorkItem item, Hashtable linksHash)
      {
         XmlElement backlog = dom.CreateElement("sprintBacklog");
         // Counts both backlogs under a sprint and orphans appended under the root.
         counts[1]++;
         parent.AppendChild(backlog);

         FillSprintBacklog(backlog, item);
         AppendHistory(dom, backlog, item);

         // optionally add a reference to the originating product or e-change issue
         CheckLinksHash(linksHash, item, backlog);
      }

      private void AppendRetrospectives(XmlDocument dom, XmlElement sprint, WorkItemCollection items)
      {
         XmlElement retrospective;

         foreach (WorkItem item in items)
         {
            retrospective = dom.CreateElement("sprintRetrospective");
            counts[4]++;
            sprint.AppendChild(retrospective);

            retrospective.SetAttribute("name", GetTitle(item));
            SetStringAttribute(retrospective, "desc", item.Fields["System.Description"].Value);
            SetStringAttribute(retrospective, "team", item.Fields["Fendetra.VSTS.Scrum.Team"].Value);
            SetStringAttribute(retrospective, "type", item.Fields["Fendetra.VSTS.Scrum.RetrospectiveType"].Value);
            SetStringAttribute(retrospective, "user", item.Fields["System.AssignedTo"].Value);

            // an optional progress report. Used in this case for the console
            RaiseProgressEvent();
         }
      }

      // also repeatable for backlogs and retrospectives
      private void AppendHistory(XmlDocument dom, XmlElement backlog, WorkItem item)
      {
         // pre-check for the off chance that with hours included, the item should be Done
         bool forceNotDone = Precheck(item);

         // do the revisions
         foreach (Revision revision in item.Revisions)
         {
            // Counts real revisions only; a forced "Not Done" entry is not counted.
            counts[3]++;

            // optional kludge here to force "Not Done" status from earlier revisions,
            // to prevent status indicator later showing item as "Done"
            if (forceNotDone)
            {
               // The forced entry comes only before the first revision, then the flag is cleared.
               AddHistory(dom, backlog, revision, "Not Done");
               forceNotDone = false;
            }

            AddHistory(dom, backlog, revision, null);

            // an optional progress report. Used in this case for the console
            RaiseProgressEvent();
         }
      }

      private void AddHistory(XmlDocument dom, XmlElement backlog, Revision revision, string forceState)
      {
         XmlElement history = dom.CreateElement("history");
         backlog.AppendChild(history);
         FillHistory(history, revision, forceState);
      }

      private void CheckLinksHash(Hashtable linksHash, WorkItem item, XmlElement backlog)
      {
         // Keys are related item ids, values are product backlog titles, as set in BuildLinksHash.
         string link = linksHash[item.Id] as string;
         if (link != null)
         {
            backlog.SetAttribute("link", link);
         }
      }

      private void BuildLinksHash(Hashtable linksHash, WorkItem item)
      {
         RelatedLink relatedLink;
         WorkItem relatedItem;

         foreach (Link link in item.Links)
         {
            // only concerned with related links
            if (link.BaseType == BaseLinkType.RelatedLink)
            {
               relatedLink = (RelatedLink)link;
               // One store lookup per related link.
               relatedItem = wis.GetWorkItem(relatedLink.RelatedWorkItemId);
               if (RelatedItemOk(relatedItem.Type.Name))
               {
                  // When several product backlogs relate to the same item, the last one processed
                  // sets the link.
                  linksHash[relatedItem.Id] = GetTitle(item);
               }
            }
         }
      }

      private void AppendOrphans(XmlDocument dom, XmlElement root, Hashtable sbackHash, Hashtable linksHash)
      {
         // any items that remain in the sbackHash represent sprint backlogs that are not linked to a product
         // backlog item, but which are linked to a sprint. We want to output these, so we just call AppendBacklog
         foreach (WorkItem item in sprintBackLogs)
         {
            if (sbackHash.Contains(GetTitle(item)))
            {
               // Orphans go directly under the root, after all sprints.
               AppendBacklog(dom, root, item, linksHash);
            }
         }
      }

      // this method gets specialised with each of the process types
      protected virtual void FillSprintBacklog(XmlElement backlog, WorkItem item) { }
      /// <summary>
      /// The defaults write nothing; FillSprint returning 0 makes the sprint queries use id 0.
      /// </summary>
      protected virtual void FillProductBacklog(XmlElement backlog, WorkItem item) { }
      protected virtual int FillSprint(XmlElement sprint, WorkItem item) { return 0; }

      // fill the historical record
      protected virtual void FillHistory(XmlElement history, Revision revision, string forceState) { }

      // not a general method; for specific kinds of sprint backlog it needs a state different
      // to that given by the history, notably where hours are reported as not by:
      // bugs, issues, reviews
      protected virtual bool Precheck(WorkItem item)
      {
         // By default no item gets a forced "Not Done" entry.
         return false;
      }

      // we only attach to a related item if that related item is one of the object arrays
      public virtual bool RelatedItemOk(string type)
      {
         // By default no links are recorded, so no "link" attributes are written.
         return false;
      }
   }
}
