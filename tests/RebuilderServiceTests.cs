/*
 * Drives a RebuilderService proxy pointed at the host's URL, checking that account setters and
 * getters round-trip and that GetStatus follows a rebuild. The tests expect Start to return 0 when
 * it launches a rebuild, 1 while one is already running and 2 for unusable accounts. All tests
 * share one hosted service, and Start refuses while a rebuild runs, so tests first wait for any
 * earlier rebuild to end.
 */
using System.Threading;
using ComponentLibrary.RebuildService;
using Xunit;

namespace ScrumTools.Tests
{
    /// <summary>The RebuilderService as its host serves it, called over SOAP.</summary>
    public class RebuilderServiceTests
    {
        private readonly RebuilderService service = new RebuilderService { Url = Host.RebuilderUrl };

        /// <summary>
        /// Polls GetStatus every 200 ms, at most 100 times (about 20 seconds), and returns once the
        /// status is neither "Rebuilding" nor "Waiting to block". When the polls run out it returns
        /// without failing, so a rebuild that is still running shows up as a later assertion
        /// failure.
        /// </summary>
        private void WaitForRebuildToEnd()
        {
            for (int i = 0; i < 100; i++)
            {
                string status = service.GetStatus();
                if (status != "Rebuilding" && status != "Waiting to block") return;
                Thread.Sleep(200);
            }
        }

        [Fact]
        public void AccountsSetAreReadBack()
        {
            Assert.True(service.SetAccessAccount(@"CORP\tfsaccess"));
            Assert.True(service.SetReaderAccount(@"CORP\tfsreader"));
            Assert.Equal(@"CORP\tfsaccess", service.GetAccessAccount());
            Assert.Equal(@"CORP\tfsreader", service.GetReaderAccount());
        }

        [Fact]
        public void StartRebuildsAndStatusFollowsTheRebuild()
        {
            // a service that has started no rebuild yet
            Assert.Equal(0, Host.Run("host/start", ""));
            // A freshly started host is expected to report "Rebuild failed" before any rebuild has
            // run.
            Assert.Equal("Rebuild failed", service.GetStatus());

            // an account name with a space stays one argument of SetupWarehouse
            service.SetAccessAccount(@"NT AUTHORITY\NETWORK SERVICE");
            service.SetReaderAccount(@"CORP\tfsreader");
            WaitForRebuildToEnd();

            Assert.Equal(0, service.Start());
            Assert.Contains(service.GetStatus(), new[] { "Rebuilding", "Waiting to block" });
            // A second Start while the first rebuild is still running must be refused with 1.
            Assert.Equal(1, service.Start()); // one rebuild at a time
            WaitForRebuildToEnd();
            Assert.Equal("Successful rebuild", service.GetStatus());
        }

        /// <summary>
        /// Three refused cases: an empty access account, the same name for both accounts, and a
        /// name holding an ampersand.
        /// </summary>
        [Theory]
        [InlineData("", @"CORP\tfsreader")]
        [InlineData(@"CORP\same", @"CORP\same")]
        [InlineData(@"CORP\tfs&del", @"CORP\tfsreader")]
        public void StartRefusesBadAccounts(string access, string reader)
        {
            WaitForRebuildToEnd();
            service.SetAccessAccount(access);
            service.SetReaderAccount(reader);
            Assert.Equal(2, service.Start());
        }
    }
}
