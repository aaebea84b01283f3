/*
 * Wraps one team project in a work item store and gives the rest of the program typed access to
 * it: classifying the project, listing users and teams, editing the Assigned To allowed values,
 * and creating, editing, linking and reading the history of Sprint, Product Backlog Item and
 * Sprint Backlog Item work items. Most operations fetch a work item by id, set fields by reference
 * name and save it at once, so each call is a separate server change. Team, environment and
 * setting lists go through a new GlobalLists object on every call, keyed by the project name.
 * BasicDetails and HistoryDetails are detached snapshots that callers read and edit; BasicDetails
 * is written back through UpdateWorkItem.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using System.Windows.Forms;
using System.Xml;
using ComponentLibrary.Properties;

namespace ComponentLibrary
{
    /// <summary>
    /// Created only inside this assembly, from a project, its work item store and the owning
    /// server; the constructor stores the references and makes no server calls.
    /// </summary>
    public class TeamProject
    {
        /// <summary>
        /// Type returns only Scrum, MSF_Agile, MSF_CMMI or Other; Unknown is never produced by the
        /// code here.
        /// </summary>
        public enum ProjectType { Unknown, Scrum, MSF_Agile, MSF_CMMI, Other };
        /// <summary>
        /// Positions in project.WorkItemTypes used by CreatePbi, CreateSbi, CreateSprint, GetUsers
        /// and IsVersionTwoProject; a project whose types are ordered differently gets a different
        /// type at these positions or an index error.
        /// </summary>
        private const int PRODUCTBACKLOG = 0;
        private const int SPRINTBACKLOG = 1;
        private const int SPRINTRETRO = 2;
        private const int SPRINT = 3;

        protected TeamServer server;
        protected Project project;
        /// <summary>
        /// Every query, lookup and save in this class goes through this store.
        /// </summary>
        protected WorkItemStore wis;

        /// <summary>
        /// Lazy cache: null until GetUsers first runs, then Users keeps returning this same list
        /// instance.
        /// </summary>
        private List<string> users;
        /// <summary>
        /// Lazy cache filled by GetTeams; Teams returns it once set, and each explicit GetTeams
        /// call replaces it.
        /// </summary>
        private List<string> teams;
        private List<string> environments;
        private List<string> settings;
        /// <summary>
        /// Produces the team text stamped on every history entry of one work item; GetAllHistory
        /// passes GetTeamForSbi for sprint backlog items and GetTeamForPbi for product backlog
        /// items.
        /// </summary>
        private delegate string TeamGetter( WorkItem item );

        internal TeamProject( Project project, WorkItemStore wis, TeamServer server )
        {
            this.project = project;
            this.wis = wis;
            this.server = server;
        }

        public ProjectType Type
        {
            get
            {
                // The Scrum test comes first and depends only on the four named types being
                // present, whatever the total count; the other cases look only at the first type's
                // name and the count. Example: first type named as the Bug resource with 5 types
                // gives MSF_Agile, with 7 gives MSF_CMMI, with 6 gives Other. An empty collection
                // never matches 5 or 7, so it also gives Other.
                int numItems = project.WorkItemTypes.Count;
                string firstItemName = (numItems == 0 ? "" : project.WorkItemTypes[0].Name );

                if( project.WorkItemTypes.Contains( Resources.ProductBacklogItem )
                    && project.WorkItemTypes.Contains( Resources.SprintBacklogItem )
                    && project.WorkItemTypes.Contains( Resources.SprintRetrospectiveItem )
                    && project.WorkItemTypes.Contains( Resources.Sprint ) )
                {
                    return ProjectType.Scrum;
                }
                else if( ( firstItemName == Resources.Bug ) && ( numItems == 5 ) )
                {
                    return ProjectType.MSF_Agile;
                }
                else if( ( firstItemName == Resources.Bug ) && ( numItems == 7 ) )
                {
                    return ProjectType.MSF_CMMI;
                }
                else
                {
                    return ProjectType.Other;
                }
            }
        }

        public string Name
        {
            get
            {
                return project.Name;
            }
        }

        /// <summary>
        /// Built on first read and then reused for the life of this object, so later server changes
        /// are not seen and callers all share and can modify one list.
        /// </summary>
        public List<string> Users
        {
            get
            {
                if ( users != null )
                {
                    return users;
                }
                else
                {
                    return GetUsers();
                }
            }
        }

        /// <summary>
        /// Unlike Users, this cache can be refreshed, because GetTeams is public and overwrites the
        /// field.
        /// </summary>
        public List<string> Teams
        {
            get
            {
                if( teams != null )
                {
                    return teams;
                }
                else
                {
                    return GetTeams();
                }
            }
        }

        /// <summary>
        /// Runs a count query on every read, with no caching; true only when the project holds no
        /// work items of any type.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                string queryString = "Select ID from WorkItems where [System.TeamProject] = '" + Quote( project.Name ) + "'";
                int count = wis.QueryCount( queryString );
                return count == 0;
            }
        }

        /// <summary>
        /// Doubles each apostrophe so the value can sit inside a single-quoted query literal, and
        /// turns null into an empty string. Example: "Dev's Team" becomes "Dev''s Team".
        /// </summary>
        private static string Quote( string value )
        {
            return ( value ?? "" ).Replace( "'", "''" );
        }

        /// <summary>
        /// Shared separator for TrimEnd in GetTeamForSbi.
        /// </summary>
        private static char[] comma = new char[] { ',' };

        /// <summary>
        /// Editable view of the Assigned To allowed values on the Sprint Backlog Item type. Load
        /// parses the exported type definition, callers then change ContributorsOnly and
        /// CustomNames, and Store rebuilds the field and imports the whole definition. Store needs
        /// a successful Load on the same instance, because dom and assignedElem are set only by
        /// Load.
        /// </summary>
        public class Ownership
        {
            private bool contributorsOnly = false;
            private string[] customNames = new string[] { };
            private XmlDocument dom;
            private XmlElement assignedElem;

            public bool ContributorsOnly
            {
                get
                {
                    return contributorsOnly;
                }
                set
                {
                    contributorsOnly = value;
                }
            }

            public string[] CustomNames
            {
                get
                {
                    return customNames;
                }
                set
                {
                    customNames = value;
                }
            }


            /// <summary>
            /// Takes the first FIELD anywhere in the export whose refname is System.AssignedTo.
            /// Values starting with "[project]" (any case) are group entries and are kept out of
            /// CustomNames; only the exact "[project]\contributors" sets the flag, so other group
            /// entries are not carried over and a later Store drops them. Example:
            /// "[Project]\Contributors", "[Project]\Readers", "user1" give ContributorsOnly true
            /// and CustomNames {"user1"}. If the field is missing, both values keep their defaults.
            /// The flag is never reset to false here, only set.
            /// </summary>
            public void Load( Project project )
            {
                dom = project.WorkItemTypes[ "Sprint Backlog Item" ].Export( false );
                assignedElem = dom.DocumentElement.SelectSingleNode( "//FIELD[@refname='System.AssignedTo']" ) as XmlElement;
                if( assignedElem != null )
                {
                    XmlNodeList nodes = assignedElem.SelectNodes( "ALLOWEDVALUES/LISTITEM" );
                    List<string> names = new List<string>();
                    foreach( XmlElement elem in nodes )
                    {
                        string val = elem.GetAttribute( "value" );
                        if ( val.ToLower().StartsWith( "[project]" ) )
                        {
                            if( val.ToLower() == "[project]\\contributors" )
                            {
                                contributorsOnly = true;
                            }
                        }
                        else
                        {
                            names.Add( val );
                        }
                    }
                    customNames = names.ToArray();
                }
            }

            /// <summary>
            /// The handler is attached only for the Import call and detached in finally even when
            /// an exception escapes. Removing a new delegate works because delegates of the same
            /// target and method compare equal.
            /// </summary>
            public void Store( Project project )
            {
                UpdateAsssignedElement();
                project.WorkItemTypes.ImportEventHandler += new ImportEventHandler( WorkItemTypesImportHandler );
                try
                {
                    project.WorkItemTypes.Import( dom.OuterXml );
                }
                finally
                {
                    project.WorkItemTypes.ImportEventHandler -= new ImportEventHandler( WorkItemTypesImportHandler );
                }
            }

            /// <summary>
            /// Throws on every reported event, warnings included, with the severity as a prefix on
            /// the message.
            /// </summary>
            private void WorkItemTypesImportHandler( object sender, ImportEventArgs e )
            {
                throw new Exception( (e.Severity == ImportSeverity.Error? "Error: " : "Warning: ") + e.Message );
            }

            /// <summary>
            /// RemoveAll clears the field's attributes as well as its children, so name, refname
            /// and type are written back; any other child rules the field had are not restored. The
            /// rebuilt list puts the contributors group first, then CustomNames in array order.
            /// Needs assignedElem from a Load that found the field; with it null, the RemoveAll
            /// call fails.
            /// </summary>
            private void UpdateAsssignedElement()
            {
                XmlElement allowedValues = dom.CreateElement( "ALLOWEDVALUES" );

                assignedElem.RemoveAll();
                assignedElem.AppendChild( allowedValues );

                assignedElem.SetAttribute( "name", "Assigned To" );
                assignedElem.SetAttribute( "refname", "System.AssignedTo" );
                assignedElem.SetAttribute( "type", "String" );

                allowedValues.SetAttribute( "expanditems", "true" );
                if( contributorsOnly )
                {
                    AddChild( allowedValues, "[Project]\\Contributors" );
                }

                foreach( string name in customNames )
                {
                    AddChild( allowedValues, name );
                }
            }

            /// <summary>
            /// The new item is created by dom, so it belongs to the same document it is appended
            /// into.
            /// </summary>
            private void AddChild( XmlElement parent, string name )
            {
                XmlElement child = dom.CreateElement( "LISTITEM" );
                child.SetAttribute( "value", name );
                parent.AppendChild( child );
            }
        }

        /// <summary>
        /// Builds an unsaved work item of the type at SPRINTRETRO only to read the Assigned To
        /// field's allowed values; the item is never saved. Each value is stored as its string
        /// form.
        /// </summary>
        private List<string> GetUsers()
        {
            WorkItem wi = new WorkItem( project.WorkItemTypes[ SPRINTRETRO ] );
            Field field = wi.Fields[ "System.AssignedTo" ];

            users = new List<string>();

            foreach( object name in field.AllowedValues )
            {
                users.Add( name.ToString() );
            }
            return users;
        }

        /// <summary>
        /// Reloads on every call and replaces the cached list that Teams returns.
        /// </summary>
        public List<string> GetTeams()
        {
            teams = new GlobalLists( wis, project ).GetTeams( project.Name );
            return teams;
        }

        /// <summary>
        /// Reloads on every call; no property caches this result.
        /// </summary>
        public List<string> GetEnvironments()
        {
            environments = new GlobalLists( wis, project ).GetEnvironments( project.Name );
            return environments;
        }

        /// <summary>
        /// Entries come back in the combined "name=value" form that AddSetting writes.
        /// </summary>
        public List<string> GetSettings()
        {
            settings = new GlobalLists( wis, project ).GetSettings( project.Name );
            return settings;
        }

        /// <summary>
        /// Each edit below builds a fresh GlobalLists and scopes the change to this project's name;
        /// cached Teams values are not updated by these calls.
        /// </summary>
        public void ChangeTeamName( string oldName, string newName )
        {
            new GlobalLists( wis, project ).ChangeTeamName( project.Name, oldName, newName );
        }

        public void ChangeEnvironmentName( string oldName, string newName )
        {
            new GlobalLists( wis, project ).ChangeEnvironmentName( project.Name, oldName, newName );
        }

        public void AddTeam( string name )
        {
            new GlobalLists( wis, project ).AddTeam( project.Name, name );
        }

        public void AddEnvironment( string name )
        {
            new GlobalLists( wis, project ).AddEnvironment( project.Name, name );
        }

        public void DeleteTeam( string name )
        {
            new GlobalLists( wis, project ).DeleteTeam( project.Name, name );
        }

        public void DeleteEnvironment( string name )
        {
            new GlobalLists( wis, project ).DeleteEnvironment( project.Name, name );
        }

        /// <summary>
        /// Stored as one combined entry. Example: AddSetting("Theme", "Dark") stores "Theme=Dark".
        /// </summary>
        public void AddSetting( string name, string val )
        {
            new GlobalLists( wis, project ).AddSetting( project.Name, name + "=" + val );
        }

        /// <summary>
        /// Builds the same combined entry as AddSetting, so the name and value must both match the
        /// stored text for a delete.
        /// </summary>
        public void DeleteSetting( string name, string val )
        {
            new GlobalLists( wis, project ).DeleteSetting( project.Name, name + "=" + val );
        }

        /// <summary>
        /// Each read returns a new, freshly loaded Ownership. A load failure does not throw: the
        /// exception message becomes the only custom name, so callers see the error text as a list
        /// entry.
        /// </summary>
        public Ownership OwnedBy
        {
            get
            {
                Ownership state = new Ownership();
                try
                {
                    state.Load( project );
                }
                catch( Exception ex )
                {
                    state.CustomNames = new string[] { ex.Message };
                }
                return state;
            }
            // Imports the rebuilt definition, then refreshes the store's cached metadata so later
            // reads through this store see the change.
            set
            {
                value.Store( project );
                wis.SyncToCache();
            }
        }

        /// <summary>
        /// True when the type at index 0 allows the "Decomposed" state, the state AddDecomposeLink
        /// writes.
        /// </summary>
        public bool IsVersionTwoProject()
        {
            WorkItemType wit = project.WorkItemTypes[ PRODUCTBACKLOG ];
            FieldDefinition fd = wit.FieldDefinitions[ "System.State" ];
            return fd.AllowedValues.Contains( "Decomposed" );
        }
        /// <summary>
        /// Gives other classes in the assembly the underlying project and store.
        /// </summary>
        internal Project Project
        {
            get
            {
                return project;
            }
        }

        internal WorkItemStore Wis
        {
            get
            {
                return wis;
            }
        }

        public override string ToString()
        {
            return Name;
        }
        #region Special purpose stuff

        /// <summary>
        /// Saves at once; the returned snapshot is built after Save, so it carries the id the
        /// server assigned.
        /// </summary>
        public BasicDetails CreateSprint( int sprintNum, string name, DateTime startDate, DateTime endDate )
        {
            WorkItemTypeCollection wiTypes = project.WorkItemTypes;
            WorkItem sprint = new WorkItem( wiTypes[ SPRINT ] );
            sprint.Title = name;
            sprint.Fields[ "Fendetra.VSTS.Scrum.SprintNumber" ].Value = sprintNum;
            sprint.Fields[ "Fendetra.VSTS.Scrum.SprintStart" ].Value = startDate;
            sprint.Fields[ "Fendetra.VSTS.Scrum.SprintEnd" ].Value = endDate;
            sprint.Save();
            return new BasicDetails( sprint );
        }

        /// <summary>
        /// A null sprint number leaves the sprint field empty on the new item.
        /// </summary>
        public BasicDetails CreatePbi( int? sprintNum, string name, string description )
        {
            WorkItemTypeCollection wiTypes = project.WorkItemTypes;
            WorkItem pbi = new WorkItem( wiTypes[ PRODUCTBACKLOG ] );
            pbi.Title = name;
            pbi.Fields[ "Fendetra.VSTS.Scrum.SprintNumber" ].Value = sprintNum;
            pbi.Fields[ "System.Description" ].Value = description;
            pbi.Save();
            return new BasicDetails( pbi );
        }

        /// <summary>
        /// Same steps as CreatePbi, but with the type at SPRINTBACKLOG.
        /// </summary>
        public BasicDetails CreateSbi( int? sprintNum, string name, string description )
        {
            WorkItemTypeCollection wiTypes = project.WorkItemTypes;
            WorkItem sbi = new WorkItem( wiTypes[ SPRINTBACKLOG ] );
            sbi.Title = name;
            sbi.Fields[ "Fendetra.VSTS.Scrum.SprintNumber" ].Value = sprintNum;
            sbi.Fields[ "System.Description" ].Value = description;
            sbi.Save();
            return new BasicDetails( sbi );
        }

        #endregion

        /// <summary>
        /// Follows the load, set, save pattern of the methods below; a null value clears the field.
        /// </summary>
        public void ChangeRelease( int itemId, int? releaseNum )
        {
            WorkItem wi = wis.GetWorkItem( itemId );
            wi.Fields[ "Fendetra.VSTS.Scrum.ReleaseNumber" ].Value = releaseNum;
            wi.Save();
        }

        public void ChangeSprint( int itemId, int? sprintNum )
        {
            WorkItem wi = wis.GetWorkItem( itemId );
            wi.Fields[ "Fendetra.VSTS.Scrum.SprintNumber" ].Value = sprintNum;
            wi.Save();
        }

        /// <summary>
        /// Both fields change in a single save, so they are stored together.
        /// </summary>
        public void ChangeSprintAndPriority( int itemId, int? sprintNum, int? priority )
        {
            WorkItem wi = wis.GetWorkItem( itemId );
            wi.Fields[ "Fendetra.VSTS.Scrum.SprintNumber" ].Value = sprintNum;
            wi.Fields[ "Fendetra.VSTS.Scrum.RelativeValue" ].Value = priority;
            wi.Save();
        }

        /// <summary>
        /// The comparison with "Done" is exact and case-sensitive; only that state also zeroes
        /// remaining work, in the same save, while other states leave it untouched.
        /// </summary>
        public void ChangeState( int itemId, string state )
        {
            WorkItem wi = wis.GetWorkItem( itemId );
            wi.Fields[ "System.State" ].Value = state;
            if( state == "Done" )
            {
                wi.Fields[ "Fendetra.VSTS.Scrum.WorkRemaining" ].Value = 0;
            }
            wi.Save();
        }

        /// <summary>
        /// Loads the current server copy by details.Id and overwrites only what FillWorkItem sets;
        /// other fields keep their server values.
        /// </summary>
        public void UpdateWorkItem( BasicDetails details )
        {
            WorkItem wi = wis.GetWorkItem( details.Id );
            details.FillWorkItem( wi );
            wi.Save();
        }

        /// <summary>
        /// Marks the old item Decomposed and adds the related link on the old item, both in one
        /// save.
        /// </summary>
        public void AddDecomposeLink( int oldId, int newId )
        {
            WorkItem wi = wis.GetWorkItem( oldId );
            wi.Fields[ "System.State" ].Value = "Decomposed";
            wi.Links.Add( new RelatedLink( newId ) );
            wi.Save();
        }

        /// <summary>
        /// Ownership is modelled as a related link between a product backlog item and the item. The
        /// old links are removed and saved first, then the link is added on the new owner and
        /// saved, so a failure in the second save leaves the item with no owner.
        /// </summary>
        public void ChangeOwner( int itemId, int owningPbiId )
        {
            RemoveOwner( itemId );
            WorkItem pbi = wis.GetWorkItem( owningPbiId );

            pbi.Links.Add( new RelatedLink( itemId ) );
            pbi.Save();
        }

        /// <summary>
        /// Each related item is fetched to check its type name. Matches are collected first and
        /// removed afterwards, because removing from wi.Links while enumerating it would break the
        /// loop. The item is saved even when nothing was removed.
        /// </summary>
        public void RemoveOwner( int itemId )
        {
            WorkItem wi = wis.GetWorkItem( itemId );
            List<RelatedLink> links = new List<RelatedLink>();

            foreach( Link link in wi.Links )
            {
                RelatedLink rLink = link as RelatedLink;
                if( rLink != null && wis.GetWorkItem( rLink.RelatedWorkItemId ).Type.Name == "Product Backlog Item" )
                {
                    links.Add( rLink );
                }
            }
            foreach( RelatedLink link in links )
            {
                wi.Links.Remove( link );
            }

            wi.Save();
        }

        /// <summary>
        /// Copy gives a new unsaved item; Save assigns its id, which is returned.
        /// </summary>
        public int CloneWorkItem( int itemId )
        {
            WorkItem wi = wis.GetWorkItem( itemId );
            WorkItem copy = wi.Copy();

            copy.Save();

            return copy.Id;
        }

        /// <summary>
        /// Limits the query to this project and one exact type name; both values go through Quote.
        /// </summary>
        private WorkItemCollection GetItemCollection( string itemType )
        {
            string queryString = "Select ID,Title,[Fendetra.VSTS.Scrum.SprintNumber],[Fendetra.VSTS.Scrum.SprintStart],[Fendetra.VSTS.Scrum.SprintEnd] from WorkItems"
                + " where [System.TeamProject] = '" + Quote( project.Name ) + "'";
            queryString += " and [System.WorkItemType] = '" + Quote( itemType ) + "'";

            return wis.Query( queryString );
        }

        /// <summary>
        /// Returns an empty list when the project has no items of that type.
        /// </summary>
        public List<BasicDetails> GetWorkItems( string itemType )
        {
            WorkItemCollection collection = GetItemCollection( itemType );
            List<BasicDetails> items = new List<BasicDetails>();

            foreach( WorkItem item in collection )
            {
                items.Add( new BasicDetails( item ) );
            }

            return items;
        }

        /// <summary>
        /// index counts items already processed, starting at 1, across both collections; total is
        /// the combined count.
        /// </summary>
        public delegate void Callback( int index, int total );

        /// <summary>
        /// Element 0 holds sprint backlog item revisions and element 1 product backlog item
        /// revisions. index is shared by ref so numbering runs on: with 3 sprint and 2 product
        /// items, the callback gets 1, 2, 3, then 4, 5, each with total 5.
        /// </summary>
        public List<HistoryDetails>[] GetAllHistory( Callback function )
        {
            WorkItemCollection sbis = GetItemCollection( "Sprint Backlog Item" );
            WorkItemCollection pbis = GetItemCollection( "Product Backlog Item" );
            int index = 0;
            int total = sbis.Count + pbis.Count;

            return new List<HistoryDetails>[]  { 
                GetWorkItemHistory( sbis, function, ref index, total, new TeamGetter( GetTeamForSbi ) ), 
                GetWorkItemHistory( pbis, function, ref index, total, new TeamGetter( GetTeamForPbi ) ) };
        }

        /// <summary>
        /// Adds one entry per revision, all with the team computed once from the item's current
        /// data. The callback fires once per item, not per revision, and is skipped when null.
        /// </summary>
        private List<HistoryDetails> GetWorkItemHistory( WorkItemCollection collection, Callback function, ref int index, int total, TeamGetter getTeam )
        {
            List<HistoryDetails> items = new List<HistoryDetails>();

            foreach( WorkItem item in collection )
            {
                string team = getTeam( item );
                foreach( Revision revision in item.Revisions )
                {
                    items.Add( new HistoryDetails( revision, team ) );
                }
                if( function != null )
                {
                    function.Invoke( ++index, total );
                }
            }

            return items;
        }

        /// <summary>
        /// Joins the ids of all related links with commas and trims the trailing comma. Example:
        /// links to 12 and 40 give "12,40"; no related links give "".
        /// </summary>
        private string GetTeamForSbi( WorkItem sbi )
        {
            string team = "";
            foreach( Link link in sbi.Links )
            {
                if( link.BaseType == BaseLinkType.RelatedLink )
                {
                    RelatedLink rLink = (RelatedLink)link;
                    team += rLink.RelatedWorkItemId.ToString() + ",";
                }
            }
            return team.TrimEnd( comma );
        }

        /// <summary>
        /// The value is cast directly, so an empty field gives null.
        /// </summary>
        private string GetTeamForPbi( WorkItem pbi )
        {
            return ( string )pbi.Fields[ "Fendetra.VSTS.Scrum.Team" ].Value;
        }

        public List<BasicDetails> GetProductBacklogItems( int itemId )
        {
            return GetBacklogItems( itemId, "Product Backlog Item" );
        }

        public List<BasicDetails> GetSprintBacklogItems( int itemId )
        {
            return GetBacklogItems( itemId, "Sprint Backlog Item" );
        }

        /// <summary>
        /// Fetches each related item from the server to compare its type name exactly; links of
        /// other base types are skipped.
        /// </summary>
        private List<BasicDetails> GetBacklogItems( int itemId, string itemName )
        {
            List<BasicDetails> list = new List<BasicDetails>();
            WorkItem wi = wis.GetWorkItem( itemId );

            foreach( Link link in wi.Links )
            {
                if( link.BaseType == BaseLinkType.RelatedLink )
                {
                    RelatedLink rLink = (RelatedLink)link;
                    WorkItem linkedWi = wis.GetWorkItem( rLink.RelatedWorkItemId );
                    if( linkedWi.Type.Name == itemName )
                    {
                        list.Add( new BasicDetails( linkedWi ) );
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// The hashtable is used only as a set of product backlog item ids; its values are null and
        /// 1000 is just the starting capacity. A sprint backlog item is unallocated when none of
        /// its related links points to a product backlog item of this project.
        /// </summary>
        public List<BasicDetails> GetUnallocatedSprintBacklogItems()
        {
            WorkItemCollection pbis = GetItemCollection( "Product Backlog Item" );
            WorkItemCollection sbis = GetItemCollection( "Sprint Backlog Item" );
            List<BasicDetails> list = new List<BasicDetails>();
            Hashtable hashtable = new Hashtable( 1000 );

            foreach( WorkItem item in pbis )
            {
                hashtable[ item.Id ] = null;
            }

            foreach( WorkItem item in sbis )
            {
                if( !HasLinkedPBIs( item, hashtable ) )
                {
                    list.Add( new BasicDetails( item ) );
                }
            }

            return list;
        }

        /// <summary>
        /// Returns at the first related link whose target id is in the set.
        /// </summary>
        private bool HasLinkedPBIs( WorkItem sbi, Hashtable hashtable )
        {
            foreach( Link link in sbi.Links )
            {
                if( link.BaseType == BaseLinkType.RelatedLink )
                {
                    RelatedLink rLink = (RelatedLink)link;
                    if( hashtable.ContainsKey( rLink.RelatedWorkItemId ) )
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        #region Public utility classes

        /// <summary>
        /// Detached, editable copy of a work item's fields; nullable numbers keep an empty field
        /// distinct from zero.
        /// </summary>
        public class BasicDetails
        {
            private int id;
            private string name;
            private int? sprint;
            private int? release;
            private string type;
            private DateTime? startDate;
            private DateTime? endDate;
            private string state;
            private int? priority;
            private int? workRemaining;
            private int? effort;
            private int? value;
            private int? severity;
            private string risk;
            private string team;
            private string description;
            private string areaPath;

            /// <summary>
            /// Defaults for an item not yet read from the server; id stays 0 and the other numbers
            /// stay null.
            /// </summary>
            public BasicDetails()
            {
                name = "";
                type = "";
                state = "Not Done";
                risk = "Low";
            }

            /// <summary>
            /// Reads every field from any type through helpers that swallow errors, so fields a
            /// type lacks end up null. The as casts also give null when a stored value has another
            /// runtime type.
            /// </summary>
            public BasicDetails( WorkItem item )
            {
                id = item.Id;
                name = item.Title;
                sprint = GetNullableInt( item, "Fendetra.VSTS.Scrum.SprintNumber" );
                type = GetString( item, "Fendetra.VSTS.Scrum.SprintBacklogItemType" );
                team = GetString( item, "Fendetra.VSTS.Scrum.Team" );
                state = GetString( item, "System.State" );
                startDate = GetNullableDate( item, "Fendetra.VSTS.Scrum.SprintStart" );
                endDate = GetNullableDate( item, "Fendetra.VSTS.Scrum.SprintEnd" );
                priority = GetNullableInt( item, "Fendetra.VSTS.Scrum.RelativeValue" );
                workRemaining = GetNullableInt( item, "Fendetra.VSTS.Scrum.WorkRemaining" );
                effort = GetNullableInt( item, "Fendetra.VSTS.Scrum.EstimatedEffort" );
                value = GetNullableInt( item, "Fendetra.VSTS.Scrum.BusinessValue" );
                release = GetNullableInt( item, "Fendetra.VSTS.Scrum.ReleaseNumber" );
                severity = GetNullableInt( item, "Fendetra.VSTS.Scrum.Severity" );
                risk = GetString( item, "Fendetra.VSTS.Scrum.Risk" );
                description = GetString( item, "System.Description" );
                areaPath = item.AreaPath;
            }

            /// <summary>
            /// Writes the common fields first, then extra ones chosen by the exact type name; any
            /// other type gets only the common four. Severity and areaPath are never written back,
            /// and state is written back as loaded because State has no setter.
            /// </summary>
            public void FillWorkItem( WorkItem item )
            {
                item.Title = name;
                item.Fields[ "System.State" ].Value = state;
                item.Fields[ "System.Description" ].Value = description;
                item.Fields[ "Fendetra.VSTS.Scrum.SprintNumber" ].Value = sprint;

                switch( item.Type.Name )
                {
                    case "Sprint":
                        item.Fields[ "Fendetra.VSTS.Scrum.SprintStart" ].Value = startDate;
                        item.Fields[ "Fendetra.VSTS.Scrum.SprintEnd" ].Value = endDate;
                        item.Fields[ "Fendetra.VSTS.Scrum.ReleaseNumber" ].Value = release;
                        break;
                    case "Sprint Backlog Item":
                        item.Fields[ "Fendetra.VSTS.Scrum.SprintBacklogItemType" ].Value = type;
                        item.Fields[ "Fendetra.VSTS.Scrum.WorkRemaining" ].Value = workRemaining;
                        break;
                    case "Product Backlog Item":
                        item.Fields[ "Fendetra.VSTS.Scrum.RelativeValue" ].Value = priority;
                        item.Fields[ "Fendetra.VSTS.Scrum.WorkRemaining" ].Value = workRemaining;
                        item.Fields[ "Fendetra.VSTS.Scrum.Risk" ].Value = risk;
                        item.Fields[ "Fendetra.VSTS.Scrum.EstimatedEffort" ].Value = effort;
                        item.Fields[ "Fendetra.VSTS.Scrum.BusinessValue" ].Value = value;
                        item.Fields[ "Fendetra.VSTS.Scrum.Team" ].Value = team;
                        break;
                }
            }

            /// <summary>
            /// string.Clone returns the same immutable instance, so this is a field-by-field copy.
            /// </summary>
            public BasicDetails Clone()
            {
                return new BasicDetails()
                {
                    id = this.id,
                    name = (this.name == null ? null : (string)this.name.Clone()),
                    sprint = this.sprint,
                    type = (this.type == null ? null : (string)this.type.Clone()),
                    startDate = this.startDate,
                    endDate = this.endDate,
                    state = (this.state == null ? null : (string)this.state.Clone()),
                    priority = this.priority,
                    workRemaining = this.workRemaining,
                    release = this.release,
                    severity = this.severity,
                    team = this.team,
                    effort = this.effort,
                    value = this.value,
                    risk = this.risk,
                    description = this.description,
                    areaPath = (this.areaPath == null ? null : (string)this.areaPath.Clone())
                };
            }

            public int Id
            {
                get
                {
                    return id;
                }
                set
                {
                    id = value;
                }
            }

            public int? Sprint
            {
                get
                {
                    return sprint;
                }
                set
                {
                    sprint = value;
                }
            }

            public int? Release
            {
                get
                {
                    return release;
                }
                set
                {
                    release = value;
                }
            }

            public string Name
            {
                get
                {
                    return name;
                }
                set
                {
                    name = value;
                }
            }

            public string Type
            {
                get
                {
                    return type;
                }
                set
                {
                    type = value;
                }
            }

            public string Team
            {
                get
                {
                    return team;
                }
                set
                {
                    team = value;
                }
            }

            public string Description
            {
                get
                {
                    return description;
                }
                set
                {
                    description = value;
                }
            }

            /// <summary>
            /// StartDate, EndDate and State have no setters, so they change only through the
            /// constructors or Clone.
            /// </summary>
            public DateTime? StartDate
            {
                get
                {
                    return startDate;
                }
            }

            public DateTime? EndDate
            {
                get
                {
                    return endDate;
                }
            }

            public string State
            {
                get
                {
                    return state;
                }
            }

            public int? Priority
            {
                get
                {
                    return priority;
                }
                set
                {
                    priority = value;
                }
            }

            public int? WorkRemaining
            {
                get
                {
                    return workRemaining;
                }
                set
                {
                    workRemaining = value;
                }
            }

            public int? Effort
            {
                get
                {
                    return effort;
                }
                set
                {
                    effort = value;
                }
            }

            /// <summary>
            /// this.value is needed because the setter's value parameter hides the field of the
            /// same name.
            /// </summary>
            public int? Value
            {
                get
                {
                    return value;
                }
                set
                {
                    this.value = value;
                }
            }

            public int? Severity
            {
                get
                {
                    return severity;
                }
                set
                {
                    severity = value;
                }
            }

            public string Risk
            {
                get
                {
                    return risk;
                }
                set
                {
                    risk = value;
                }
            }

            public string AreaPath
            {
                get
                {
                    return areaPath;
                }
                set
                {
                    areaPath = value;
                }
            }

            /// <summary>
            /// Any exception, such as a field the type lacks, gives null, as does a value that is
            /// not an int.
            /// </summary>
            private int? GetNullableInt( WorkItem item, string fieldName )
            {
                try
                {
                    return item.Fields[ fieldName ].Value as int?;
                }
                catch { }
                return null;
            }

            private string GetString( WorkItem item, string fieldName )
            {
                try
                {
                    return item.Fields[ fieldName ].Value as string;
                }
                catch { }
                return null;
            }

            private DateTime? GetNullableDate( WorkItem item, string fieldName )
            {
                try
                {
                    return item.Fields[ fieldName ].Value as DateTime?;
                }
                catch { }
                return null;
            }
        }

        public class HistoryDetails
        {
            private int id;
            private int? sprint;
            private DateTime date;
            private string state;
            private int? workRemaining;
            private int? effort;
            private string severity;
            private string name;
            private bool canDescope;
            private string team;
            private string sbiType;

            /// <summary>
            /// Fields come from the revision, so they hold values as they were at that point. The
            /// casts on date, state, work remaining, effort and sprint are direct, so a missing
            /// field or a value of another type throws, while severity and sbiType use the tolerant
            /// helper. canDescope reads the work item's state rather than this revision's, together
            /// with this revision's remaining work. Example: item In Progress with 4 remaining
            /// gives true; 0 or null remaining gives false.
            /// </summary>
            public HistoryDetails( Revision revision, string teamName )
            {
                WorkItem item = revision.WorkItem;
                id = item.Id;
                name = item.Title;
                team = teamName;
                date = (DateTime)revision.Fields[ "System.ChangedDate" ].Value;
                state = (string)revision.Fields[ "System.State" ].Value;
                workRemaining = (int?)revision.Fields[ "Fendetra.VSTS.Scrum.WorkRemaining" ].Value;
                effort = (int?)revision.Fields[ "Fendetra.VSTS.Scrum.EstimatedEffort" ].Value;
                sprint = (int?)revision.Fields[ "Fendetra.VSTS.Scrum.SprintNumber" ].Value;
                severity = GetString( revision, "Fendetra.VSTS.Scrum.Severity" );
                sbiType = GetString( revision, "Fendetra.VSTS.Scrum.SprintBacklogItemType" );
                canDescope = ( item.State == "Not Done" || item.State == "In Progress" )
                          && ( workRemaining.HasValue && workRemaining > 0);
            }

            /// <summary>
            /// Field-by-field copy used only by CloneDeferred.
            /// </summary>
            private HistoryDetails( HistoryDetails other )
            {
                id = other.id;
                name = other.name;
                date = other.date;
                state = other.state;
                workRemaining = other.workRemaining;
                effort = other.effort;
                sprint = other.sprint;
                canDescope = other.canDescope;
                team = other.team;
                sbiType = other.sbiType;
                severity = other.severity;
            }

            public int Id
            {
                get
                {
                    return id;
                }
            }

            public string Name
            {
                get
                {
                    return name;
                }
            }

            public int? Sprint
            {
                get
                {
                    return sprint;
                }
            }

            public DateTime Date
            {
                get
                {
                    return date;
                }
            }

            public string State
            {
                get
                {
                    return state;
                }
            }

            public string SbiType
            {
                get
                {
                    return sbiType;
                }
            }

            public int? WorkRemaining
            {
                get
                {
                    return workRemaining;
                }
                set
                {
                    workRemaining = value;
                }
            }

            public int? Effort
            {
                get
                {
                    return effort;
                }
                set
                {
                    effort = value;
                }
            }

            public string Severity
            {
                get
                {
                    return severity;
                }
            }

            public bool CanDescope
            {
                get
                {
                    return canDescope;
                }
            }

            public string Team
            {
                get
                {
                    return team;
                }
                set
                {
                    team = value;
                }
            }

            /// <summary>
            /// Copies this entry but moves it to the given sprint, sets the state to "Deferred" and
            /// clears canDescope. Example: an entry in sprint 3 with CloneDeferred(4) gives a
            /// sprint 4 entry in the Deferred state.
            /// </summary>
            public HistoryDetails CloneDeferred( int sprint )
            {
                return new HistoryDetails( this ) { sprint = sprint, state = "Deferred", canDescope = false };
            }

            /// <summary>
            /// Any exception, or a value that is not a string, gives null.
            /// </summary>
            private string GetString( Revision revision, string fieldName )
            {
                try
                {
                    return revision.Fields[ fieldName ].Value as string;
                }
                catch { }
                return null;
            }
        }

        #endregion
    }
}
