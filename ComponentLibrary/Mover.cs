using System;
using System.Collections.Generic;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Microsoft.TeamFoundation.Common;

namespace ComponentLibrary
{
   public class Mover
   {
      public event SuccessHandler OnSuccess;
      public event ProgressHandler OnProgress;
      public event MessageHandler OnMessage;

      protected Project project;
      protected WorkItemStore wis;
      /// <summary>
      /// Slots 0 to 4 are written counts summed in the success message; 5 to 9 are totals for
      /// progress reporting.
      /// </summary>
      protected int[] counts = new int[10];
      protected List<string> populationErrors = new List<string>();

      protected void RaiseSuccessEvent()
      {
         // only raise event if any subscribers have been registered
         if (OnSuccess != null)
         {
            // event arguments are wrapped in the event call itself as they all have a consistent signature
            // prepare the success message with the total number of records copied
            int totalCount = counts[0] + counts[1] + counts[2] + counts[3] + counts[4];
            // The totals in slots 5 to 9 are left out of this sum.
            OnSuccess(totalCount.ToString() + " records successfully written", populationErrors.ToArray());
         }
      }

      /// <summary>
      /// The live counts array is passed, so subscribers see later changes unless they copy it.
      /// </summary>
      protected void RaiseProgressEvent()
      {
         // only raise event if any subscribers have been registered
         if (OnProgress != null)
         {
            // event arguments are wrapped in the event call itself as they all have a consistent signature
            OnProgress(counts);
         }
      }

      protected void RaiseMessageEvent(string message)
      {
         // only raise event if any subscribers have been registered
         if (OnMessage != null)
         {
            // event arguments are wrapped in the event call itself as they all have a consistent signature
            OnMessage(message);
         }
      }

      protected string GetTitle(WorkItem item)
      {
         // works with workItem
         if (!useIdPrefix)
         {
            return item.Title;
         }

         // With the prefix, item 42 titled "Fix login" gives "42|Fix login". This keeps hash keys
         // distinct for items that share a title.
         return item.Id + "|" + item.Title;
      }

      protected string GetTitle(string text)
      {
         // works with string
         int pos = text.IndexOf('|');
         if (!useIdPrefix || pos < 0)
         {
            return text;
         }

         // Only the first '|' is stripped, so "42|Fix|login" gives "Fix|login".
         return text.Substring(pos + 1);
      }

      /// <summary>
      /// Static, so once set it applies to every instance and cannot be turned off. It must be set
      /// before FillDom builds its hash keys.
      /// </summary>
      protected static bool useIdPrefix;
      public static void UseIdPrefix()
      {
         useIdPrefix = true;
      }
   }
}
