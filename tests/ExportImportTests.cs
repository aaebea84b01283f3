/*
 * A shared fixture fills a source Scrum project with teams, environments, area and iteration
 * nodes, two sprints, two PBIs each owning an SBI with several revisions, and a retrospective
 * item. It also adds closed items of several types to an Agile and a CMMI project. The tests
 * export these projects to XML through TeamProjectEx.Export and the Exporter classes, then import
 * the XML into other projects through TeamProjectEx.Import and Importer. They check counts, links,
 * states and the change dates each import writes. Every test instance writes through its own
 * temporary file, but all share the one fixture and its projects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using ComponentLibrary;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Xunit;

namespace ScrumTools.Tests
{
    /// <summary>
    /// The projects the export and import tests read: ScrumExport with sprints, backlogs, a retrospective,
    /// links, teams, environments, areas and iterations; AgileProject and CmmiProject with MSF items.
    /// </summary>
    public class SourceProjects
    {
        /// <summary>
        /// Server is the library's wrapper. Store reaches the same server's work item store
        /// directly, to make items the wrapper does not create and to read raw revisions.
        /// </summary>
        public readonly TeamServer Server = new TeamServer("localhost");
        public readonly WorkItemStore Store = (WorkItemStore)TeamFoundationServerFactory.GetServer("localhost", new UICredentialsProvider()).GetService(typeof(WorkItemStore));
        public readonly TeamProjectEx Scrum;

        public SourceProjects()
        {
            Scrum = Server.GetProject("ScrumExport");
            Scrum.AddTeam("Red");
            Scrum.AddTeam("Blue");
            Scrum.AddEnvironment("Test");
            Scrum.AddEnvironment("Live");
            // Adding \Web\Front also yields its parent \Web, which the export test expects as a
            // separate area path.
            Server.AddTreeStructureToProject(@"\Web\Front", "ScrumExport", Node.TreeType.Area);
            Server.AddTreeStructureToProject(@"\Release 1\Sprint 1", "ScrumExport", Node.TreeType.Iteration);

            Scrum.CreateSprint(1, "Sprint 1", new DateTime(2026, 1, 5), new DateTime(2026, 1, 16));
            Scrum.CreateSprint(2, "Sprint 2", new DateTime(2026, 1, 19), new DateTime(2026, 1, 30));
            TeamProject.BasicDetails search = Scrum.CreatePbi(1, "Search", "Find products");
            TeamProject.BasicDetails basket = Scrum.CreatePbi(2, "Basket", "Collect products");
            TeamProject.BasicDetails page = Scrum.CreateSbi(1, "Search page", "");
            TeamProject.BasicDetails basketPage = Scrum.CreateSbi(2, "Basket page", "");
            Scrum.ChangeOwner(page.Id, search.Id);
            Scrum.ChangeOwner(basketPage.Id, basket.Id);
            search.Team = "Red";
            search.WorkRemaining = 8;
            Scrum.UpdateWorkItem(search);
            // Setting work to 5 and then 2 before Done gives successive revisions different
            // remaining work, which the exporter test reads back in order.
            page.WorkRemaining = 5;
            Scrum.UpdateWorkItem(page);
            page.WorkRemaining = 2;
            Scrum.UpdateWorkItem(page);
            Scrum.ChangeState(page.Id, "Done");
            Scrum.ChangeState(search.Id, "Done");

            // Area and iteration are set through the raw store. This makes the page's last
            // revision carry \Web\Front, which the export test looks for in its final history
            // entry.
            WorkItem item = Store.GetWorkItem(page.Id);
            item.AreaPath = @"ScrumExport\Web\Front";
            item.IterationPath = @"ScrumExport\Release 1\Sprint 1";
            item.Save();
            // The retrospective item is made raw as well. Its sprint number 1 places it under the
            // first sprint in the exporter output, and its assigned user is the only user
            // PeekFromFile reports.
            WorkItem retro = new WorkItem(Store.Projects["ScrumExport"].WorkItemTypes["Sprint Retrospective Item"]);
            retro.Title = "Builds too slow";
            retro.Fields["Fendetra.VSTS.Scrum.SprintNumber"].Value = 1;
            retro.Fields["Fendetra.VSTS.Scrum.Team"].Value = "Red";
            retro.Fields["System.AssignedTo"].Value = "Bob Baker";
            retro.Save();

            // Each MSF project gets a product item, a task with 6 hours and a bug with 3. CMMI
            // also gets an issue and a review with no hours.
            foreach (string project in new[] { "AgileProject", "CmmiProject" })
            {
                AddMsfItem(project, "Scenario", "Requirement", 0);
                AddMsfItem(project, "Task", "Task", 6);
                AddMsfItem(project, "Bug", "Bug", 3);
            }
            AddMsfItem("CmmiProject", "Issue", "Issue", 0);
            AddMsfItem("CmmiProject", "Review", "Review", 0);
        }

        /// <summary>
        /// Creates an item of the Agile or the CMMI type name, depending on the project. It saves
        /// it once Active with the full remaining work, then with the work split evenly into
        /// remaining and completed (6 gives 3 and 3), then Closed. A type without a RemainingWork
        /// field gets only the Active and Closed saves.
        /// </summary>
        private void AddMsfItem(string project, string agileType, string cmmiType, double work)
        {
            WorkItemTypeCollection types = Store.Projects[project].WorkItemTypes;
            WorkItem item = new WorkItem(types[project == "AgileProject" ? agileType : cmmiType]);
            item.Title = agileType + " item";
            item.State = "Active";
            // Not every type carries the scheduling fields, so they are only set where
            // RemainingWork exists.
            bool hasWork = item.Fields.Contains("Microsoft.VSTS.Scheduling.RemainingWork");
            if (hasWork) item.Fields["Microsoft.VSTS.Scheduling.RemainingWork"].Value = work;
            item.Save();
            if (hasWork)
            {
                item.Fields["Microsoft.VSTS.Scheduling.RemainingWork"].Value = work / 2;
                item.Fields["Microsoft.VSTS.Scheduling.CompletedWork"].Value = work / 2;
                item.Save();
            }
            item.State = "Closed";
            item.Save();
        }

        /// <summary>
        /// Collects System.ChangedDate from every revision of every item of the type, in query
        /// order and then revision order. The import test compares two such lists element by
        /// element, so both must come back in matching order.
        /// </summary>
        public List<DateTime> ChangedDates(TeamProjectEx project, string type)
        {
            List<DateTime> dates = new List<DateTime>();
            foreach (WorkItem item in Store.Query("Select ID from WorkItems where [System.TeamProject] = '" + project.Name + "' and [System.WorkItemType] = '" + type + "'"))
            {
                foreach (Revision revision in item.Revisions)
                {
                    dates.Add((DateTime)revision.Fields["System.ChangedDate"].Value);
                }
            }
            return dates;
        }
    }

    /// <summary>Export and import, with the SQL Server stand-in fixing the WIT database.</summary>
    public class ExportImportTests : IClassFixture<SourceProjects>
    {
        private readonly SourceProjects source;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh temporary file
        /// name.
        /// </summary>
        private readonly string file = Path.GetTempFileName();

        public ExportImportTests(SourceProjects source)
        {
            this.source = source;
        }

        /// <summary>
        /// Runs the wrapper's export into the test's file and asserts success. It returns the
        /// document that the export fills through the ref argument; the callback records each
        /// progress index.
        /// </summary>
        private XmlDocument Export(int[] counts, List<int> progress)
        {
            XmlDocument dom = null;
            TeamProjectEx.Status status = source.Scrum.Export(file, (i, total) => progress.Add(i), ref dom, counts);
            Assert.True(status.Success);
            return dom;
        }

        [Fact]
        public void ExportWritesTheProjectToFileAndDocument()
        {
            // The test expects five counter slots; the 15 in the fourth slot equals the number of
            // history elements asserted below.
            int[] counts = new int[5];
            List<int> progress = new List<int>();
            source.Scrum.OnProgress += c => { };
            XmlDocument dom = Export(counts, progress);

            XmlDocument saved = new XmlDocument();
            saved.Load(file);
            // The file on disk and the returned document must hold identical XML.
            Assert.Equal(dom.OuterXml, saved.OuterXml);
            Assert.Equal(new[] { "Red", "Blue" }, Values(dom, "/ScrumExplorer/Teams/Team"));
            Assert.Equal(new[] { "Test", "Live" }, Values(dom, "/ScrumExplorer/Environments/Environment"));
            Assert.Equal(new[] { @"\Web", @"\Web\Front" }, Values(dom, "/ScrumExplorer/AreaPaths/AreaPath"));
            Assert.Equal(new[] { @"\Release 1", @"\Release 1\Sprint 1" }, Values(dom, "/ScrumExplorer/IterationPaths/IterationPath"));
            Assert.Equal(new[] { 2, 2, 2, 15, 1 }, counts);
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 7 }, progress.ToArray());
            Assert.Equal(15, dom.SelectNodes("//histories/history").Count);
            // Items are picked out by the title in their history entries, since their Id element
            // holds only the source id.
            XmlNode page = dom.SelectSingleNode("//Sprint_Backlog_Item[histories/history/System.Title/@Value='Search page']");
            Assert.Equal(5, page.SelectNodes("histories/history").Count);
            Assert.Equal(@"\Web\Front", Values(page, "histories/history[last()]/System.AreaPath")[0]);
            string searchId = Values(dom, "//Product_Backlog_Item[histories/history/System.Title/@Value='Search']/Id")[0];
            // The page's single link is the Search PBI's id, set by ChangeOwner in the fixture.
            Assert.Equal(new[] { searchId }, Values(page, "links/Id"));
        }

        [Fact]
        public void ImportRecreatesTheProjectAndFixesTheDates()
        {
            // Counts are null here, because the export is wanted only for its document.
            XmlDocument dom = Export(null, new List<int>());
            // Gives the Basket PBI a Risk value of "Extreme", adding the element when the export
            // has none. The test expects errors for that item alone, and expects that item to be
            // missing from the target.
            XmlElement badRisk = (XmlElement)dom.SelectSingleNode("//Product_Backlog_Item[histories/history/System.Title/@Value='Basket']//Fendetra.VSTS.Scrum.Risk");
            if (badRisk == null)
            {
                badRisk = dom.CreateElement("Fendetra.VSTS.Scrum.Risk");
                dom.SelectSingleNode("//Product_Backlog_Item[histories/history/System.Title/@Value='Basket']/histories/history").AppendChild(badRisk);
            }
            badRisk.SetAttribute("Value", "Extreme");
            // as if exported a month ago: the import keeps past dates (later ones become today's)
            foreach (XmlElement changed in dom.SelectNodes("//System.ChangedDate"))
            {
                // Moves every change date back 30 days and writes it again as yyyy-MM-dd HH:mm:ss.
                // For example, a revision at 10:00 today becomes 10:00 thirty days ago.
                changed.SetAttribute("Value", DateTime.Parse(changed.GetAttribute("Value")).AddDays(-30).ToString("yyyy-MM-dd HH:mm:ss"));
            }

            TeamProjectEx target = source.Server.GetProject("ScrumImport");
            // Passes false for the shift flag, where the later imports pass true, together with
            // the work item database connection string used by the date checks below.
            TeamProjectEx.Status status = target.Import(dom, false, null, source.Server.WitDBConnectionString);

            string basketId = Values(dom, "//Product_Backlog_Item[histories/history/System.Title/@Value='Basket']/Id")[0];
            Assert.NotEmpty(status.Errors);
            // Each error must contain the original id followed by a space, so an id of 12 cannot
            // match text about item 123.
            Assert.All(status.Errors, e => Assert.Contains("Original Id " + basketId + " ", e));
            Assert.Contains("Red", target.GetTeams());
            Assert.Contains("Live", target.GetEnvironments());
            GlobalLists lists = new GlobalLists(source.Store, source.Store.Projects["ScrumImport"]);
            Assert.Contains(@"ScrumImport\Web\Front", lists.GetAreaPaths());
            Assert.Contains(@"ScrumImport\Release 1\Sprint 1", lists.GetIterationPaths());
            Assert.Equal(2, target.GetWorkItems("Sprint").Count);
            Assert.Equal(2, target.GetWorkItems("Sprint Backlog Item").Count);
            // Basket failed to import, so Search is the only PBI.
            Assert.Equal(new[] { "Search" }, target.GetWorkItems("Product Backlog Item").ConvertAll(d => d.Name).ToArray());

            TeamProject.BasicDetails page = target.GetWorkItems("Sprint Backlog Item").Find(d => d.Name == "Search page");
            Assert.Equal(new object[] { "Done", @"ScrumImport\Web\Front" }, new object[] { page.State, page.AreaPath });
            Assert.Equal("Search", target.GetProductBacklogItems(page.Id)[0].Name);
            // Each imported SBI revision must carry its source change date less 30 days. Both
            // sides are formatted with "s", so fractions of a second, which the export's date
            // string drops, do not count.
            Assert.Equal(source.ChangedDates(source.Scrum, "Sprint Backlog Item").ConvertAll(d => d.AddDays(-30).ToString("s")),
                         source.ChangedDates(target, "Sprint Backlog Item").ConvertAll(d => d.ToString("s")));

            // Any sprint with an id above this one was created by the next import.
            int lastId = target.GetWorkItems("Sprint").ConvertAll(d => d.Id).Max();
            int refreshes = 0;
            // Counts the phase messages that start with Refreshing during the second import.
            target.OnPhase1 += message => refreshes += message.StartsWith("Refreshing") ? 1 : 0;
            source.Server.AddTreeStructureToProject(@"\Legacy", "ScrumImport", Node.TreeType.Area);
            // Passing true shifts the imported dates; the test expects Sprint 2 to start five days
            // before today.
            target.Import(dom, true, null, source.Server.WitDBConnectionString);
            TeamProject.BasicDetails shifted = target.GetWorkItems("Sprint").Find(d => d.Name == "Sprint 2" && d.Id > lastId);
            Assert.Equal(DateTime.Today, shifted.StartDate.Value.AddDays(5));
            Assert.Equal(1, refreshes); // the new areas and iterations are there at once

            // an export without sprints has nothing to shift the dates by
            foreach (XmlNode sprint in dom.SelectNodes("//Sprint"))
            {
                sprint.ParentNode.RemoveChild(sprint);
            }
            int pages = target.GetWorkItems("Sprint Backlog Item").Count;
            target.Import(dom, true, null, source.Server.WitDBConnectionString);
            Assert.Equal(pages + 2, target.GetWorkItems("Sprint Backlog Item").Count);
        }

        /// <summary>
        /// Picks the exporter for the project's type and writes the file first, then the same data
        /// into a fresh document, both with the same fixed datestamp so the two can be compared.
        /// The ?? keeps the first success text, the one from the file write, because the second
        /// write raises OnSuccess again.
        /// </summary>
        private Exporter ExportFendetra(string project, out XmlDocument dom, out string success)
        {
            string message = null;
            Exporter exporter = Exporter.Create(source.Server.GetProject(project));
            exporter.OnSuccess += (text, errors) => message = message ?? text;
            exporter.WriteToFile(file, new DateTime(2026, 2, 1));
            dom = new XmlDocument();
            exporter.WriteToDom(dom, new DateTime(2026, 2, 1));
            success = message;
            return exporter;
        }

        [Fact]
        public void ExporterWritesScrumProjects()
        {
            XmlDocument dom;
            string success;
            Exporter exporter = ExportFendetra("ScrumExport", out dom, out success);

            Assert.IsType<ScrumExporter>(exporter);
            Assert.Equal("2026-02-01", dom.DocumentElement.GetAttribute("datestamp"));
            Assert.Equal(new[] { "Sprint 1", "Sprint 2" }, Attributes(dom, "/fendetra/sprint", "name"));
            Assert.Equal(new[] { "2026-01-05", "2026-01-16" }, new[] { Attributes(dom, "/fendetra/sprint", "start")[0], Attributes(dom, "/fendetra/sprint", "end")[0] });
            Assert.Equal(new[] { "Search page" }, Attributes(dom, "/fendetra/sprint[1]/sprintBacklog", "name"));
            Assert.Equal(new[] { "Search" }, Attributes(dom, "/fendetra/sprint[1]/sprintBacklog", "link"));
            // The page's remaining work per revision is empty before any was set, then 5 and 2,
            // then 0 for its last two revisions.
            Assert.Equal(new[] { "", "5", "2", "0", "0" }, Attributes(dom, "/fendetra/sprint[1]/sprintBacklog/history", "work"));
            Assert.Equal(new[] { "Builds too slow" }, Attributes(dom, "/fendetra/sprint[1]/sprintRetrospective", "name"));
            Assert.Equal(new[] { "Search", "Basket" }, Attributes(dom, "/fendetra/productBacklog", "name"));
            // The Search PBI reads Not Done in every entry but the last, where its state became
            // Done.
            Assert.Equal(new[] { "Not Done", "Not Done", "Not Done", "Done" }, Attributes(dom, "/fendetra/productBacklog[1]/history", "state"));
            Assert.Equal("19 records successfully written", success);
            XmlDocument saved = new XmlDocument();
            saved.Load(file);
            Assert.Equal(dom.OuterXml, saved.OuterXml);

            // GetLastRevision must equal the newest change date across the SBIs and PBIs of the
            // source project.
            DateTime latest = source.ChangedDates(source.Scrum, "Sprint Backlog Item").Concat(source.ChangedDates(source.Scrum, "Product Backlog Item")).Max();
            Assert.Equal(latest, exporter.GetLastRevision());
        }

        /// <summary>
        /// Each MSF project comes out as one sprint named after the project. In the Agile project
        /// the bug's work reads 4, the BugHours set below, until its last entry reads 0. The Agile
        /// project has no issue or review items, hence the empty array. In the CMMI project the
        /// issue and review show their IssueHours and ReviewHours, 9 and 5, until 0.
        /// </summary>
        [Theory]
        [InlineData("AgileProject", typeof(MsfAgileExporter), new[] { "Not Done", "In Progress", "Done" }, new[] { "Not Done", "In Progress", "Done" }, new[] { "4", "4", "0" }, new string[0])]
        [InlineData("CmmiProject", typeof(MsfCmmiExporter), new[] { "Not Done", "In Progress", "In Progress", "Done" }, new[] { "Not Done", "In Progress", "In Progress", "Done" }, new[] { "3", "3", "1", "1" }, new[] { "9", "9", "0", "5", "5", "0" })]
        public void ExporterWritesMsfProjectsAsOnePseudoSprintPerIteration(string project, Type exporterType, string[] taskStates, string[] bugStates, string[] bugWork, string[] issueAndReviewWork)
        {
            XmlDocument dom;
            Exporter exporter = Exporter.Create(source.Server.GetProject(project));
            exporter.BugHours = 4;
            exporter.IssueHours = 9;
            exporter.ReviewHours = 5;
            // Passing null for the datestamp leaves the date out, since nothing here checks it.
            exporter.WriteToDom(dom = new XmlDocument(), null);

            Assert.IsType(exporterType, exporter);
            Assert.Equal(new[] { project }, Attributes(dom, "/fendetra/sprint", "name"));
            Assert.Equal(new[] { "Scenario item" }, Attributes(dom, "/fendetra/productBacklog", "name"));
            Assert.Equal(taskStates, Attributes(dom, "/fendetra/sprint/sprintBacklog[@name='Task item']/history", "state"));
            Assert.Equal(bugStates, Attributes(dom, "/fendetra/sprint/sprintBacklog[@type='Bug']/history", "state"));
            Assert.Equal(bugWork, Attributes(dom, "/fendetra/sprint/sprintBacklog[@type='Bug']/history", "work"));
            Assert.Equal(issueAndReviewWork, Attributes(dom, "/fendetra/sprint/sprintBacklog[@name='Issue item' or @name='Review item']/history", "work"));
        }

        [Fact]
        public void ImporterLoadsAFendetraFileAndFixesTheHistoryDates()
        {
            XmlDocument dom;
            string success;
            ExportFendetra("ScrumExport", out dom, out success);
            TeamProjectEx target = source.Server.GetProject("ScrumLoad");
            string[] populationErrors = null;
            // The -10 offset moves every history date ten days back, as the revision loop below
            // checks.
            Importer importer = new Importer(target, "localhost", -10);
            importer.OnSuccess += (text, errors) => populationErrors = errors;
            // The team map sends the file's Red team to Red in the target project; no user map is
            // given.
            importer.ReadFromFile(file, new Hashtable { { "Red", "Red" } }, null);

            Assert.Empty(populationErrors);
            Assert.Equal(new int?[] { 1, 2 }, target.GetWorkItems("Sprint").ConvertAll(d => d.Sprint).ToArray());
            Assert.Equal(1, source.Store.QueryCount("Select ID from WorkItems where [System.TeamProject] = 'ScrumLoad' and [System.WorkItemType] = 'Sprint Retrospective Item'"));
            TeamProject.BasicDetails search = target.GetWorkItems("Product Backlog Item").Find(d => d.Name == "Search");
            Assert.Equal("Red", search.Team);
            TeamProject.BasicDetails page = target.GetSprintBacklogItems(search.Id).Single();
            Assert.Equal("Search page", page.Name);

            WorkItem item = source.Store.GetWorkItem(page.Id);
            string[] fileDates = Attributes(dom, "/fendetra/sprint[1]/sprintBacklog/history", "date");
            // Each of the page's revisions carries the matching file history date less ten days
            // and keeps the title. So history entries map onto revisions one to one, in order.
            for (int rev = 0; rev < fileDates.Length; rev++)
            {
                Assert.Equal(DateTime.Parse(fileDates[rev]).AddDays(-10), item.Revisions[rev].Fields["System.ChangedDate"].Value);
                Assert.Equal("Search page", item.Revisions[rev].Fields["System.Title"].Value);
            }

            // Two more imports, one from the document and one from a stream with empty maps, each
            // add every PBI again, so the count triples.
            int pbis = target.GetWorkItems("Product Backlog Item").Count;
            importer = new Importer(target, "localhost", 0);
            importer.ReadFromDom(dom, "ScrumLoad");
            using (Stream stream = File.OpenRead(file))
            {
                new Importer(target, "localhost", 0).ReadFromStream(stream, new Hashtable(), new Hashtable());
            }
            Assert.Equal(pbis * 3, target.GetWorkItems("Product Backlog Item").Count);
        }

        [Fact]
        public void ImporterPeeksAndReportsFailedSaves()
        {
            XmlDocument dom;
            string success;
            ExportFendetra("ScrumExport", out dom, out success);
            Importer importer = new Importer(source.Server.GetProject("ScrumLoad"), "localhost", 0);
            DateTime? stamp = null, highest = null;
            // This overload reads the file's datestamp and its newest history date without
            // importing anything.
            importer.PeekFromFile(file, ref stamp, ref highest);
            Assert.Equal(new DateTime(2026, 2, 1), stamp);
            // The dates are compared as strings in the file's yyyy-MM-dd HH:mm:ss form, where
            // string order equals time order, so Max picks the latest.
            Assert.Equal(Attributes(dom, "//history", "date").Max(), highest.Value.ToString("yyyy-MM-dd HH:mm:ss"));
            Hashtable teams = null, users = null;
            // The Hashtable overload returns the teams and users found in the file, as the keys of
            // each table.
            importer.PeekFromFile(file, ref teams, ref users);
            Assert.Equal(new[] { "Red" }, teams.Keys.Cast<string>().ToArray());
            Assert.Equal(new[] { "Bob Baker" }, users.Keys.Cast<string>().ToArray());

            ((XmlElement)dom.SelectSingleNode("//sprintBacklog")).SetAttribute("user", "Nobody Known");
            string[] populationErrors = null;
            importer.OnSuccess += (text, errors) => populationErrors = errors;
            importer.ReadFromDom(dom, "ScrumLoad");
            Assert.Contains("Failed to add Sprint Backlog: Search page", populationErrors);
            Assert.Contains("Failed to add Backlog History: Search page", populationErrors);
        }

        [Fact]
        public void LoaderDocumentValidatesFendetraFiles()
        {
            string error = null;
            XmlDocument dom;
            string success;
            foreach (string project in new[] { "ScrumExport", "AgileProject" })
            {
                ExportFendetra(project, out dom, out success);
                // A Scrum export and an MSF export must both pass validation, and the error text
                // serves as the assert's message.
                Assert.True(new LoaderDocument(file).IsValid(ref error), error);
            }

            // A start attribute that is not in date form and an unknown element each fail
            // validation. Text that is not XML fails with a message naming the file.
            File.WriteAllText(file, "<fendetra><sprint name='S' start='5 March'/></fendetra>");
            Assert.StartsWith("XML Validation failed: ", new LoaderDocument(file).ValidationError());
            File.WriteAllText(file, "<fendetra><unknown/></fendetra>");
            Assert.False(new LoaderDocument(file).IsValid(ref error));
            Assert.StartsWith("XML Validation failed: ", error);
            File.WriteAllText(file, "sprint,backlog");
            Assert.Equal(file + " does not contain XML", new LoaderDocument(file).ValidationError());
        }

        /// <summary>
        /// Returns the named attribute of each element the XPath selects, in document order, with
        /// an empty string where the attribute is absent.
        /// </summary>
        private static string[] Attributes(XmlNode node, string xpath, string attribute)
        {
            List<string> values = new List<string>();
            foreach (XmlElement elem in node.SelectNodes(xpath))
            {
                values.Add(elem.GetAttribute(attribute));
            }
            return values.ToArray();
        }

        /// <summary>
        /// Works like Attributes but always reads Value, the attribute in which the exported fields
        /// hold their data.
        /// </summary>
        private static string[] Values(XmlNode node, string xpath)
        {
            List<string> values = new List<string>();
            foreach (XmlElement elem in node.SelectNodes(xpath))
            {
                values.Add(elem.GetAttribute("Value"));
            }
            return values.ToArray();
        }
    }
}
