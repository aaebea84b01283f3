/*
 * Drives Warehouse for the server "localhost", which starts rebuilds through the hosted
 * RebuilderService and also runs updates. Rebuild reports refusal and registry problems through
 * out parameters, while Rebuilding, RebuildStatus, Updating and UpdateStatus are polled as work
 * runs in the background. The tests share the host, so each first waits for earlier rebuilds or
 * updates to end. The test that stops the host restarts it in a finally block.
 */
using System.Threading;
using ComponentLibrary;
using Xunit;

namespace ScrumTools.Tests
{
    /// <summary>Warehouse, through the hosted RebuilderService and the warehouse controller stand-in.</summary>
    public class WarehouseTests
    {
        private readonly Warehouse warehouse = new Warehouse("localhost");

        /// <summary>
        /// Checks the condition every 200 ms, at most 100 times (about 20 seconds), and returns
        /// without failing on timeout, leaving later assertions to catch a stuck run.
        /// </summary>
        private void WaitWhile(System.Func<bool> condition)
        {
            for (int i = 0; i < 100 && condition(); i++)
            {
                Thread.Sleep(200);
            }
        }

        [Fact]
        public void RebuildRunsWithTwoDifferentAccounts()
        {
            bool refused, registryProblem;
            WaitWhile(() => warehouse.Rebuilding);
            warehouse.AccessAccount = @"CORP\warehouse";
            warehouse.ReaderAccount = @"CORP\reports";
            Assert.Equal(@"CORP\warehouse", warehouse.AccessAccount);
            Assert.Equal(@"CORP\reports", warehouse.ReaderAccount);

            // Rebuild returns true when the rebuild starts, and both flags stay false because the
            // two accounts differ.
            Assert.True(warehouse.Rebuild(out refused, out registryProblem));
            Assert.False(refused);
            Assert.False(registryProblem);
            Assert.True(warehouse.Rebuilding);
            WaitWhile(() => warehouse.Rebuilding);
            Assert.Equal("Successful rebuild", warehouse.RebuildStatus);
            Assert.True(warehouse.RebuiltOk);
        }

        [Fact]
        public void RebuildFailsWhenTheControllerStaysBusy()
        {
            bool refused, registryProblem, waited = false;
            WaitWhile(() => warehouse.Rebuilding || warehouse.Updating);
            warehouse.AccessAccount = @"CORP\warehouse";
            warehouse.ReaderAccount = @"CORP\reports";
            // The update started first keeps the controller busy, so the rebuild is expected to
            // pass through "Waiting to block" and end as "Rebuild failed"; waited records that
            // this status was seen at least once.
            Assert.True(warehouse.Update());
            Assert.True(warehouse.Rebuild(out refused, out registryProblem));
            WaitWhile(() =>
            {
                string status = warehouse.RebuildStatus;
                waited |= status == "Waiting to block";
                return status == "Rebuilding" || status == "Waiting to block";
            });
            Assert.True(waited);
            Assert.Equal("Rebuild failed", warehouse.RebuildStatus);
            Assert.False(warehouse.RebuiltOk);
            // Waits for the update to finish so the next test finds the controller idle.
            WaitWhile(() => warehouse.Updating);
        }

        [Fact]
        public void RebuildReportsARegistryProblemForEqualAccounts()
        {
            bool refused, registryProblem;
            WaitWhile(() => warehouse.Rebuilding);
            warehouse.AccessAccount = @"CORP\same";
            warehouse.ReaderAccount = @"CORP\same";
            // Equal accounts, the pair the service test expects Start to reject with 2, make
            // Rebuild return false with registryProblem set.
            Assert.False(warehouse.Rebuild(out refused, out registryProblem));
            Assert.True(registryProblem);
        }

        [Fact]
        public void RebuildFailsWithTheHostStopped()
        {
            bool refused, registryProblem;
            Host.Run("host/stop", "");
            try
            {
                Assert.False(warehouse.Rebuild(out refused, out registryProblem));
                // With the host down, RebuildStatus is expected to read "Status not available"
                // rather than throw.
                Assert.Equal("Status not available", warehouse.RebuildStatus);
            }
            finally
            {
                Assert.Equal(0, Host.Run("host/start", ""));
            }
        }

        [Fact]
        public void UpdateReportsTheStagesThenIdle()
        {
            WaitWhile(() => warehouse.Updating);
            Assert.True(warehouse.Update());
            Assert.True(warehouse.Updating);
            // Right after Update, the status is expected to be "RunningAdapters".
            Assert.Equal("RunningAdapters", warehouse.UpdateStatus);
            Assert.False(warehouse.Update()); // one run at a time
            WaitWhile(() => warehouse.Updating);
            Assert.Equal("Idle", warehouse.UpdateStatus);
        }
    }
}
