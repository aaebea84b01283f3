using System.Threading;
using ComponentLibrary.RebuildService;
using Xunit;

namespace ScrumTools.Tests
{
    /// <summary>J1-J3: the RebuilderService as its host serves it, called over SOAP.</summary>
    public class RebuilderServiceTests
    {
        private readonly RebuilderService service = new RebuilderService { Url = Host.RebuilderUrl };

        // GetStatus throws until a first rebuild has been started: the service's own behaviour.
        private void WaitForRebuildToEnd()
        {
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    string status = service.GetStatus();
                    if (status != "Rebuilding" && status != "Waiting to block") return;
                }
                catch (System.Web.Services.Protocols.SoapException)
                {
                    return;
                }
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
            service.SetAccessAccount(@"CORP\tfsaccess");
            service.SetReaderAccount(@"CORP\tfsreader");
            WaitForRebuildToEnd();

            Assert.Equal(0, service.Start());
            Assert.Contains(service.GetStatus(), new[] { "Rebuilding", "Waiting to block" });
            Assert.Equal(1, service.Start()); // one rebuild at a time
            WaitForRebuildToEnd();
            Assert.Equal("Successful rebuild", service.GetStatus());
        }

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
