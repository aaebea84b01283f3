/*
 * Lists every project on the server named by the first argument, or on localhost, and prints its
 * name and type. It then seeds the first Scrum project with a team, a sprint, a product backlog
 * item (PBI) and a sprint backlog item (SBI), and makes the PBI the SBI's owner. Last it reads the
 * project back, printing the teams and each PBI with the SBIs it owns, so the pair just linked
 * shows up nested.
 */
using System;
using ComponentLibrary;

namespace ComponentLibraryExample
{
    /// <summary>
    /// Connects to a team server, lists its projects, and plans a sprint in its first Scrum project.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            TeamServer server = new TeamServer(args.Length > 0 ? args[0] : "localhost");
            TeamProjectEx scrum = null;
            foreach (TeamProjectEx project in server.Projects)
            {
                Console.WriteLine("{0}: {1}", project.Name, project.Type);
                // The null check keeps the first Scrum project met; any later ones are only
                // printed.
                if (scrum == null && project.Type == TeamProject.ProjectType.Scrum)
                {
                    scrum = project;
                }
            }
            if (scrum == null)
            {
                Console.WriteLine("The server has no Scrum project.");
                return;
            }

            scrum.AddTeam("Red Team");
            TeamProject.BasicDetails sprint = scrum.CreateSprint(1, "Sprint 1", DateTime.Today, DateTime.Today.AddDays(14));
            TeamProject.BasicDetails pbi = scrum.CreatePbi(1, "Search the catalogue", "As a customer I can search the catalogue");
            TeamProject.BasicDetails sbi = scrum.CreateSbi(1, "Build the search page", "The page and its query");
            // The SBI's id comes first and the PBI's second, so the listing below finds the new
            // SBI through GetSprintBacklogItems of the new PBI.
            scrum.ChangeOwner(sbi.Id, pbi.Id);

            Console.WriteLine("Teams: " + string.Join(", ", scrum.GetTeams().ToArray()));
            foreach (TeamProject.BasicDetails item in scrum.GetWorkItems("Product Backlog Item"))
            {
                Console.WriteLine("PBI {0} '{1}' (sprint {2}, {3})", item.Id, item.Name, item.Sprint, item.State);
                foreach (TeamProject.BasicDetails task in scrum.GetSprintBacklogItems(item.Id))
                {
                    Console.WriteLine("  SBI {0} '{1}' ({2})", task.Id, task.Name, task.State);
                }
            }
        }
    }
}
