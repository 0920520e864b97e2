using System.IO;
using System.Net;
using System.Net.Sockets;
using Brarovo.Front.Api.StandIn;
using Newtonsoft.Json.Linq;
using Xunit;

// The host stand-in and the plug-in's settings are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brarovo.Front.Api.KdsBalancerPlugin.Tests
{
    internal static class TestHost
    {
        private const string Service = "Brarovo.Front.Api.KDSBalancerPlugin";

        /// <summary>
        /// Resets the host stand-in onto a new, empty data directory and returns its path.
        /// </summary>
        public static string Reset()
        {
            var dataDirectory = Path.Combine(Path.GetTempPath(), "kds-tests", Guid.NewGuid().ToString("N"));
            Host.Reset(dataDirectory);
            return dataDirectory;
        }

        private static CloudServer s_cloud;

        /// <summary>
        /// The cloud stand-in of this test run, on a free localhost port, with the example's
        /// configuration (kds-config.json beside the tests).
        /// </summary>
        public static CloudServer Cloud => s_cloud ??= new CloudServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "kds-config.json"), FreePort());

        /// <summary>
        /// Resets the host, reloads the cloud stand-in from its file, points the cloud client and
        /// the combo client at it and constructs the plug-in, which fetches its configuration.
        /// fillHost fills the reset host (menu, sections) before the plug-in reads it.
        /// </summary>
        public static KDSBalancerPlugin StartPlugin(Action fillHost = null)
        {
            Reset();
            fillHost?.Invoke();
            Cloud.Reload();
            Host.CloudAddress = Cloud.Address.ToString();
            Properties.Settings.Default["KouComboServiceUrl"] = Cloud.Address.ToString();
            return new KDSBalancerPlugin();
        }

        /// <summary>
        /// Starts a plug-in again on the same data directory, as after a restart of the host;
        /// fillHost gives the reset host what it holds again (orders) before the plug-in starts.
        /// </summary>
        public static KDSBalancerPlugin Restart(Action fillHost = null)
        {
            Host.Reset(PluginContext.Integration.GetDataStorageDirectoryPath());
            fillHost?.Invoke();
            return new KDSBalancerPlugin();
        }

        /// <summary>
        /// Calls an external operation of the plug-in and reads its JSON answer.
        /// </summary>
        public static JObject Call(string operation, string request) =>
            JObject.Parse(Host.CallExternalOperation(Service, operation, request));

        /// <summary>
        /// Has the cloud call one of the plug-in's cloud operations; false while the plug-in has
        /// not registered them yet (it does so in the background).
        /// </summary>
        public static bool TryCallCloud(string operation, string request)
        {
            try
            {
                Host.CallCloudOperation(operation, request);
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Waits up to ten seconds for what the plug-in does in the background; fails with what
        /// was awaited.
        /// </summary>
        public static void WaitFor(Func<bool> condition, string what)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, $"Timed out waiting for {what}.");
                Thread.Sleep(50);
            }
        }
    }
}
