using System.IO;
using Brarovo.Front.Api.StandIn;
using Xunit;

// The host stand-in and the plug-in's settings are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brarovo.Front.Api.KdsBalancerPlugin.Tests
{
    internal static class TestHost
    {
        /// <summary>
        /// Resets the host stand-in onto a new, empty data directory and returns its path.
        /// </summary>
        public static string Reset()
        {
            var dataDirectory = Path.Combine(Path.GetTempPath(), "kds-tests", Guid.NewGuid().ToString("N"));
            Host.Reset(dataDirectory);
            return dataDirectory;
        }
    }
}
