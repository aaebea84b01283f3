using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScrumTools.Tests
{
    /// <summary>Where the services started by run-tests answer, and how the programs are run.</summary>
    static class Host
    {
        /// <summary>
        /// The service run-tests starts must answer here.
        /// </summary>
        public const string RebuilderUrl = "http://localhost/RebuilderService/rebuilderService.asmx";

        /// <summary>
        /// Four directories up from the test assembly is taken as the checkout root.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Host).Assembly.Location), "../../../.."));

        /// <summary>Runs a program or script of the checkout and returns its exit code.</summary>
        public static int Run(string file, string arguments)
        {
            // .exe files are run through mono. Anything else is started directly, so scripts must
            // be executable.
            bool exe = file.EndsWith(".exe");
            ProcessStartInfo info = new ProcessStartInfo(exe ? "mono" : Path.Combine(Root, file), exe ? "\"" + Path.Combine(Root, file) + "\" " + arguments : arguments)
            {
                UseShellExecute = false
            };
            using (Process process = Process.Start(info))
            {
                // There is no timeout, so a program that hangs stops the test run.
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
