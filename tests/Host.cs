using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScrumTools.Tests
{
    /// <summary>Where the services started by run-tests answer.</summary>
    static class Host
    {
        public const string RebuilderUrl = "http://localhost/RebuilderService/rebuilderService.asmx";
    }
}
