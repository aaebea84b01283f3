/*
 * Exercises the TeamServer and TeamProjectEx library against the server "localhost": project
 * listing, team, environment and setting lists, ownership, work item creation and linking,
 * revision history, and area and iteration trees. Results are checked through the library's own
 * readers and also directly through the TFS client's WorkItemStore and GlobalLists. Each test gets
 * a fresh instance and a fresh "ScrumProject" handle, but the server's data persists between
 * tests. Tests therefore find their items by the ids that the create calls return.
 */
using System;
using System.Collections.Generic;
using ComponentLibrary;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Microsoft.Win32;
using Xunit;

namespace ScrumTools.Tests
{
    /// <summary>The library on the TFS stand-in server "localhost".</summary>
    public class TeamServerTests
    {
        private readonly TeamServer server = new TeamServer("localhost");
        private readonly TeamProjectEx scrum;

        public TeamServerTests()
        {
            // The project handle is looked up once per test instance, in the constructor.
            scrum = server.GetProject("ScrumProject");
        }

        private static WorkItemStore Store()
        {
            // Connects afresh on every call through TeamFoundationServerFactory with a
            // UICredentialsProvider and returns the work item tracking service; nothing is cached.
            return (WorkItemStore)TeamFoundationServerFactory.GetServer("localhost", new UICredentialsProvider()).GetService(typeof(WorkItemStore));
        }

        private static GlobalLists GlobalListsOf(string projectName)
        {
            WorkItemStore store = Store();
            // GlobalLists needs both the store and the project object, which is looked up by name
            // in the store's project collection.
            return new GlobalLists(store, store.Projects[projectName]);
        }

        private TeamProject.BasicDetails Item(int id)
        {
            // Tries the three Scrum work item types in turn and returns the first item with the
            // id, or null when none has it. GetWorkItems is called anew on each lookup rather than
            // keeping earlier results.
            foreach (string type in new[] { "Product Backlog Item", "Sprint Backlog Item", "Sprint" })
            {
                TeamProject.BasicDetails found = scrum.GetWorkItems(type).Find(d => d.Id == id);
                if (found != null) return found;
            }
            return null;
        }

        [Fact]
        public void ServerListsItsProjectsAndRegistration()
        {
            // The seven projects are expected in exactly this order.
            Assert.Equal(new[] { "ScrumProject", "ScrumImport", "ScrumSpare", "ScrumExport", "ScrumLoad", "AgileProject", "CmmiProject" }, Array.ConvertAll(server.Projects, p => p.Name));
            Assert.Null(server.GetProject("NoSuchProject"));
            Assert.Contains("Data Source=localhost;Initial Catalog=TfsWorkItemTracking;", server.WitDBConnectionString);
            // Constructing a TeamServer for an unknown name is expected to throw.
            Assert.ThrowsAny<Exception>(() => new TeamServer("nosuchserver"));

            // Writes a server entry under the current user's Visual Studio 9.0 TeamFoundation
            // Servers key and expects GetServerNames to list its value name. The finally removes
            // the value even if the assertion fails.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\VisualStudio\9.0\TeamFoundation\Servers"))
            {
                key.SetValue("tfs.example", "http://tfs.example:8080");
                try
                {
                    Assert.Contains("tfs.example", TeamServer.GetServerNames());
                }
                finally
                {
                    key.DeleteValue("tfs.example");
                }
            }
        }

        [Fact]
        public void ProjectFacts()
        {
            Assert.Equal(TeamProject.ProjectType.Scrum, scrum.Type);
            Assert.Equal(TeamProject.ProjectType.MSF_Agile, server.GetProject("AgileProject").Type);
            Assert.Equal(TeamProject.ProjectType.MSF_CMMI, server.GetProject("CmmiProject").Type);
            Assert.Equal(new List<string> { "Alice Archer", "Bob Baker" }, scrum.Users);
            Assert.True(scrum.IsVersionTwoProject());
            // ScrumSpare is expected to be empty, and one CreatePbi call with null as its first
            // argument is enough to make ScrumProject non-empty.
            Assert.True(server.GetProject("ScrumSpare").IsEmpty);
            scrum.CreatePbi(null, "Something to do", "");
            Assert.False(scrum.IsEmpty);
        }

        [Fact]
        public void TeamsEnvironmentsAndSettings()
        {
            scrum.AddTeam("Alpha");
            scrum.AddTeam("Beta");
            // Renaming Beta to Gamma and then deleting Alpha leaves Gamma as the only one of the
            // three names.
            scrum.ChangeTeamName("Beta", "Gamma");
            scrum.DeleteTeam("Alpha");
            Assert.Contains("Gamma", scrum.GetTeams());
            Assert.DoesNotContain("Alpha", scrum.GetTeams());
            Assert.DoesNotContain("Beta", scrum.GetTeams());

            // the Team field's allowed values follow the list: a team outside it is refused
            TeamProject.BasicDetails pbi = scrum.CreatePbi(1, "Teamwork", "");
            pbi.Team = "Gamma";
            scrum.UpdateWorkItem(pbi);
            pbi.Team = "Alpha";
            // Alpha was deleted, so saving the item with it as Team is expected to throw
            // ValidationException.
            Assert.Throws<ValidationException>(() => scrum.UpdateWorkItem(pbi));

            // Teams and environments are separate lists: deleting the environment "Shared" leaves
            // the team "Shared" in place.
            scrum.AddTeam("Shared");
            scrum.AddEnvironment("Shared");
            scrum.AddEnvironment("Test");
            scrum.DeleteEnvironment("Shared");
            Assert.DoesNotContain("Shared", scrum.GetEnvironments());
            Assert.Contains("Test", scrum.GetEnvironments());
            Assert.Contains("Shared", scrum.GetTeams());

            scrum.AddSetting("Hours", "6");
            scrum.AddSetting("Days", "5");
            scrum.DeleteSetting("Hours", "6");
            // GetSettings renders each setting as name=value, and deleting ("Hours", "6") removes
            // only that pair.
            Assert.Equal(new List<string> { "Days=5" }, scrum.GetSettings());

            // an MSF project has no Product Backlog Item whose Team field could take the list
            Assert.False(GlobalListsOf("AgileProject").UpdateWorkItem("Product Backlog Item", "Team", "TeamsAgileProject"));
        }

        [Fact]
        public void OwnershipIsStoredAndReadBack()
        {
            // OwnedBy returns an Ownership that is changed and then assigned back to store it. The
            // test ends by setting ContributorsOnly to true again, because it asserts true at its
            // start.
            TeamProject.Ownership owners = scrum.OwnedBy;
            Assert.True(owners.ContributorsOnly);
            owners.CustomNames = new[] { "Outside Help", "Contractor" };
            scrum.OwnedBy = owners;
            Assert.True(scrum.OwnedBy.ContributorsOnly);
            Assert.Equal(new[] { "Outside Help", "Contractor" }, scrum.OwnedBy.CustomNames);

            // Re-reads the stored value, so the next change starts from the custom names saved
            // above.
            owners = scrum.OwnedBy;
            owners.ContributorsOnly = false;
            scrum.OwnedBy = owners;
            Assert.False(scrum.OwnedBy.ContributorsOnly);
            owners.ContributorsOnly = true;
            scrum.OwnedBy = owners;
        }

        [Fact]
        public void WorkItemsAreCreatedAndChanged()
        {
            TeamProject.BasicDetails sprint = scrum.CreateSprint(7, "Sprint 7", new DateTime(2026, 3, 1), new DateTime(2026, 3, 14));
            TeamProject.BasicDetails pbi = scrum.CreatePbi(7, "Checkout", "Pay for the basket");
            TeamProject.BasicDetails other = scrum.CreatePbi(7, "Refunds", "");
            TeamProject.BasicDetails sbi = scrum.CreateSbi(7, "Payment form", "");

            // These calls take ids and write to the server, so Item reads the values back. For
            // example, ChangeSprintAndPriority(pbi.Id, 8, 100) gives priority 100 here and sprint
            // 8 on the clone later.
            scrum.ChangeRelease(sprint.Id, 2);
            scrum.ChangeSprintAndPriority(pbi.Id, 8, 100);
            scrum.ChangeSprint(sbi.Id, 8);
            Assert.Equal(2, Item(sprint.Id).Release);
            Assert.Equal(100, Item(pbi.Id).Priority);
            Assert.Equal(8, Item(sbi.Id).Sprint);

            // Replaces the creation-time pbi with a fresh copy carrying the sprint and priority
            // set above; Clone is expected to keep Risk.
            pbi = Item(pbi.Id);
            pbi.WorkRemaining = 5;
            pbi.Risk = "High";
            Assert.Equal("High", pbi.Clone().Risk);
            scrum.UpdateWorkItem(pbi);
            scrum.ChangeState(pbi.Id, "Done");
            Assert.Equal("Done", Item(pbi.Id).State);
            // Moving to Done is expected to bring WorkRemaining from 5 to 0 while Risk stays
            // "High".
            Assert.Equal(0, Item(pbi.Id).WorkRemaining);
            Assert.Equal("High", Item(pbi.Id).Risk);

            scrum.ChangeOwner(sbi.Id, pbi.Id);
            // Repeating ChangeOwner with the same owner is allowed, and the sbi's first owner is
            // still pbi.
            scrum.ChangeOwner(sbi.Id, pbi.Id);
            Assert.Equal(pbi.Id, scrum.GetProductBacklogItems(sbi.Id)[0].Id);
            // Moving the sbi to other empties pbi's sprint backlog and makes other its owner.
            scrum.ChangeOwner(sbi.Id, other.Id);
            Assert.Empty(scrum.GetSprintBacklogItems(pbi.Id));
            Assert.Equal(sbi.Id, scrum.GetSprintBacklogItems(other.Id)[0].Id);
            Assert.Equal(other.Id, scrum.GetProductBacklogItems(sbi.Id)[0].Id);
            // A changeset link is added directly through the client API, so RemoveOwner runs on an
            // item holding a link besides its owner link; afterwards the sbi must count as
            // unallocated.
            WorkItem task = Store().GetWorkItem(sbi.Id);
            task.Links.Add(new ExternalLink(new RegisteredLinkType("Fixed in Changeset"), "vstfs:///VersionControl/Changeset/12"));
            task.Save();
            scrum.RemoveOwner(sbi.Id);
            Assert.Contains(scrum.GetUnallocatedSprintBacklogItems(), d => d.Id == sbi.Id);

            // A decompose link from other to pbi is expected to set other's state to Decomposed
            // and list pbi among other's product backlog items.
            scrum.AddDecomposeLink(other.Id, pbi.Id);
            Assert.Equal("Decomposed", Item(other.Id).State);
            Assert.Contains(scrum.GetProductBacklogItems(other.Id), d => d.Id == pbi.Id);

            // CloneWorkItem returns a new id, and the clone keeps the name, description, sprint 8,
            // priority 100 and risk set earlier in this test.
            int cloneId = scrum.CloneWorkItem(pbi.Id);
            TeamProject.BasicDetails clone = Item(cloneId);
            Assert.NotEqual(pbi.Id, cloneId);
            Assert.Equal(new object[] { "Checkout", "Pay for the basket", 8, 100, "High" }, new object[] { clone.Name, clone.Description, clone.Sprint, clone.Priority, clone.Risk });
        }

        [Fact]
        public void HistoryListsEveryRevision()
        {
            // Four changes give pbi four revisions: creation, the owner link, the work remaining
            // update, and the state change.
            TeamProject.BasicDetails pbi = scrum.CreatePbi(3, "History lesson", "");
            TeamProject.BasicDetails sbi = scrum.CreateSbi(3, "Read the book", "");
            scrum.ChangeOwner(sbi.Id, pbi.Id);
            pbi.WorkRemaining = 8;
            scrum.UpdateWorkItem(pbi);
            scrum.ChangeState(pbi.Id, "In Progress");

            int calls = 0;
            // Index 1 holds product backlog item revisions and index 0 sprint backlog item
            // revisions. The callback count is expected to equal the number of both item kinds,
            // that is, one call per item.
            List<TeamProject.HistoryDetails>[] history = scrum.GetAllHistory((index, total) => calls++);
            List<TeamProject.HistoryDetails> pbiHistory = history[1].FindAll(h => h.Id == pbi.Id);
            // Trace: creation and the owner link leave "Not Done" with no work remaining,
            // UpdateWorkItem sets 8, and ChangeState gives "In Progress" with 8 kept.
            Assert.Equal(new[] { "Not Done", "Not Done", "Not Done", "In Progress" }, pbiHistory.ConvertAll(h => h.State).ToArray());
            Assert.Equal(new int?[] { null, null, 8, 8 }, pbiHistory.ConvertAll(h => h.WorkRemaining).ToArray());
            // In the sprint backlog item history, Team carries the owning product backlog item's
            // id as text.
            Assert.Equal(pbi.Id.ToString(), history[0].Find(h => h.Id == sbi.Id).Team);
            Assert.Equal(scrum.GetWorkItems("Sprint Backlog Item").Count + scrum.GetWorkItems("Product Backlog Item").Count, calls);

            // CloneDeferred(4) on the third revision is expected to give state Deferred, sprint 4
            // and CanDescope false.
            TeamProject.HistoryDetails deferred = pbiHistory[2].CloneDeferred(4);
            Assert.Equal(new object[] { "Deferred", 4, false }, new object[] { deferred.State, deferred.Sprint, deferred.CanDescope });
        }

        [Fact]
        public void AreasAndIterationsAreCreatedAsNeeded()
        {
            // Paths are created node by node: \A\B\C yields three area nodes under ScrumSpare, and
            // the iteration path yields two nodes.
            server.AddTreeStructureToProject(@"\A\B\C", "ScrumSpare", Node.TreeType.Area);
            server.AddTreeStructureToProject(@"\Release 1\Sprint 1", "ScrumSpare", Node.TreeType.Iteration);
            GlobalLists lists = GlobalListsOf("ScrumSpare");
            Assert.Equal(new List<string> { @"ScrumSpare\A", @"ScrumSpare\A\B", @"ScrumSpare\A\B\C" }, lists.GetAreaPaths());
            Assert.Equal(new List<string> { @"ScrumSpare\Release 1", @"ScrumSpare\Release 1\Sprint 1" }, lists.GetIterationPaths());
            // Matching ignores case but needs every node of the path to exist, so a missing last
            // node gives false.
            Assert.True(lists.IsExistingAreaPath(@"scrumspare\a\b"));
            Assert.False(lists.IsExistingAreaPath(@"ScrumSpare\A\X"));
        }
    }
}
