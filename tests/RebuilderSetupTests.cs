using ComponentLibrary.RebuildService;
using Microsoft.Win32;
using Xunit;

namespace ScrumTools.Tests
{
    /// <summary>J4, J5: RebuilderSetup run as a program, with the host's report server stand-in and the WMI stand-in.</summary>
    public class RebuilderSetupTests
    {
        private const string AgileKey = @"SOFTWARE\Fendetra\Agile Software Development with Scrum";
        private const string Program = "004_RebuilderSetup/bin/Debug/net48/RebuilderSetup.exe";

        public RebuilderSetupTests()
        {
            // the product's installer creates this key
            Registry.LocalMachine.CreateSubKey(AgileKey).Close();
        }

        private static RegistryKey RebuilderKey()
        {
            return Registry.LocalMachine.OpenSubKey(AgileKey + @"\RebuilderService");
        }

        [Fact]
        public void SetupWritesTheAccountsAndThePort()
        {
            Assert.Equal(0, Host.Run(Program, ""));
            using (RegistryKey key = RebuilderKey())
            {
                Assert.Equal(@"CORP\TFSSERVICE", key.GetValue("AccessAccount"));
                Assert.Equal(@"CORP\TFSREPORTS", key.GetValue("ReaderAccount"));
                Assert.Equal("8080", key.GetValue("PortNumber"));
            }
            RebuilderService service = new RebuilderService { Url = Host.RebuilderUrl };
            Assert.Equal(@"CORP\TFSSERVICE", service.GetAccessAccount());
            Assert.Equal(@"CORP\TFSREPORTS", service.GetReaderAccount());
        }

        [Fact]
        public void UninstallRemovesTheKey()
        {
            Registry.LocalMachine.CreateSubKey(AgileKey + @"\RebuilderService").Close();
            Assert.Equal(0, Host.Run(Program, "/U"));
            Assert.Null(RebuilderKey());
        }

        [Fact]
        public void SetupFailsWithoutTheReportServer()
        {
            Host.Run("host/stop", "");
            try
            {
                Assert.Equal(1, Host.Run(Program, ""));
            }
            finally
            {
                Assert.Equal(0, Host.Run("host/start", ""));
            }
        }
    }
}
