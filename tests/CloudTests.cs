/*
 * Integration tests of the plug-in's cloud side. Each test starts the plug-in through TestHost
 * against the cloud service at TestHost.Cloud. The tests cover the configuration fetched at start
 * and saved to config.json, the fallback to that file when the cloud cannot be reached, the
 * refresh buttons and pushed configuration updates. They also cover the terminal-status operations
 * with their answers, cloud changes and notifications. The tests that call Restart rely on files
 * written in the data directory by the earlier start. Private helpers read data-directory files,
 * ask GetTerminals whether a terminal is enabled and change a terminal's status directly in the
 * cloud.
 */
using System.IO;
using System.Net;
using Brarovo.Front.Api.StandIn;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Tests
{
    /// <summary>
    /// The cloud stand-in holds example/data/kds-config.json: GRILL1 (queues 101, 102,
    /// changeQueueStatus), GRILL2 (102), BAR1 (201, 202), BAR2 (202, off), EXPO1 (all).
    /// </summary>
    public sealed class CloudTests
    {
        [Fact]
        public void StartFetchesTheConfigurationAndWritesItToConfigJson()
        {
            using var plugin = TestHost.StartPlugin();

            var terminals = TestHost.Call("GetTerminals", "{}")["data"];
            Assert.Equal(new[] { "GRILL1", "GRILL2", "BAR1", "BAR2", "EXPO1" }, terminals.Select(t => (string)t["code"]));
            // The flags follow the cloud configuration, where BAR2 is the one switched off.
            Assert.Equal(new[] { true, true, true, false, true }, terminals.Select(t => (bool)t["enabled"]));
            // The whole fetched list, all five terminals, is written to config.json.
            Assert.Equal(5, Saved()["Terminals"].Count());
        }

        [Fact]
        public void WithTheCloudDownTheStartReadsConfigJson()
        {
            // Slow: the plug-in waits 15 s for the cloud, then tries 10 times 7 s apart.
            TestHost.StartPlugin().Dispose();
            // Nothing listens on port 1 of localhost, so every cloud request fails and the restart
            // has to fall back to the config.json the first start wrote.
            Host.CloudAddress = "http://localhost:1/";
            using var plugin = TestHost.Restart();

            // The host is told that the cloud connection is inactive.
            Assert.Contains(("CloudApiConnectionStatus", "Inactive"), Host.ExternalNotifications);
            Assert.Equal(5, TestHost.Call("GetTerminals", "{}")["data"].Count());
        }

        [Fact]
        public void TheRefreshButtonsOfBothMenusFetchTheConfigurationAgain()
        {
            using var plugin = TestHost.StartPlugin();

            // Each menu's button is tested with the opposite change, so the second wait can pass
            // only if that second button fetched the configuration again.
            SetInCloud("BAR2", true);
            Assert.True(Host.PressPluginsMenuButton("KDS: обновить конфигурацию"));
            TestHost.WaitFor(() => IsActive("BAR2"), "BAR2 on");
            SetInCloud("BAR2", false);
            Assert.True(Host.PressServiceMenuButton("KDS: обновить конфигурацию"));
            TestHost.WaitFor(() => !IsActive("BAR2"), "BAR2 off");
        }

        [Fact]
        public void APushReplacesQueueGroupsAndTerminalsKeepsQueueTypesAndAnEmptyOneIsIgnored()
        {
            using var plugin = TestHost.StartPlugin();
            // The push is built from the configuration file copied beside the tests. Its queue
            // types are emptied, and one queue group and the fifth terminal, EXPO1, are removed.
            var push = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "kds-config.json")));
            push["data"]["queueTypes"] = new JArray();
            ((JArray)push["data"]["queueGroups"]).RemoveAt(1);
            ((JArray)push["data"]["terminals"]).RemoveAt(4);

            // The plug-in registers its cloud operations in the background.
            TestHost.WaitFor(() => TestHost.TryCallCloud("UpdateKdsConfig", push.ToString()), "the cloud operation");
            // A second push with an empty body must change nothing; it only produces the
            // empty-response log line checked below.
            Host.CallCloudOperation("UpdateKdsConfig", "{}");

            Assert.Equal(4, TestHost.Call("GetTerminals", "{}")["data"].Count());
            // Terminals (4) and queue groups (1) follow the push, while QueueTypes keeps its
            // earlier 2 because the pushed list was empty.
            Assert.Equal(new[] { 4, 1, 2 }, new[] { "Terminals", "QueueGroups", "QueueTypes" }.Select(key => Saved()[key].Count()));
            Assert.Contains(Host.LogLines, line => line.Contains("Received empty KdsConfigResponse!"));
        }

        [Fact]
        public void GetTerminalStatusAnswersForAKnownCodeAndErrsForAnUnknownOne()
        {
            using var plugin = TestHost.StartPlugin();

            var grill = TestHost.Call("GetTerminalStatus", "{\"code\":\"GRILL2\"}");
            // A known code comes back without an error and carries the terminal's name and active
            // flag.
            Assert.Equal((false, "Спецгриль", true), ((bool)grill["error"], (string)grill["Name"], (bool)grill["IsActive"]));
            var unknown = TestHost.Call("GetTerminalStatus", "{\"code\":\"NONE\"}");
            Assert.Equal((true, "Не найден терминал с кодом NONE."), ((bool)unknown["error"], (string)unknown["message"]));
        }

        [Fact]
        public void ChangeTerminalStatusTellsTheCloudAndCascadesThroughTheQueues()
        {
            using var plugin = TestHost.StartPlugin();

            var answer = TestHost.Call("ChangeTerminalStatus", "{\"code\":\"GRILL1\",\"active\":false}");

            // The answer reports the terminal's new state, inactive.
            Assert.Equal((false, false), ((bool)answer["error"], (bool)answer["isActive"]));
            // GRILL2 shows only queue 102, which GRILL1 switched off; EXPO1 shows more queues.
            Assert.Equal(new[] { false, false, true }, new[] { "GRILL1", "GRILL2", "EXPO1" }.Select(TestHost.Cloud.IsTerminalActive));
            Assert.False(IsActive("GRILL2"));
            // Asking for the state the terminal already has is answered with a message rather than
            // a change.
            var again = TestHost.Call("ChangeTerminalStatus", "{\"code\":\"GRILL1\",\"active\":false}");
            Assert.Equal("Терминал уже находится в запрашиваемом состоянии.", (string)again["message"]);
        }

        [Fact]
        public void SetBatchTerminalStatusAnswersAtOnceThenNotifiesAndRefusesAnUnknownCodeAndANullRequest()
        {
            using var plugin = TestHost.StartPlugin();

            // The call returns Success at once with terminalStatuses null; the per-terminal
            // results come later in a notification.
            var answer = TestHost.Call("SetBatchTerminalStatus", "{\"disableTerminals\":[\"BAR1\"],\"enableTerminals\":[\"BAR2\"]}");

            Assert.Equal(("Success", JTokenType.Null), ((string)answer["status"], answer["terminalStatuses"].Type));
            TestHost.WaitFor(() => Host.ExternalNotifications.Any(n => n.Name == "BatchTerminalStatusChangeNotification"), "the notification");
            var notification = JObject.Parse(Host.ExternalNotifications.Single(n => n.Name == "BatchTerminalStatusChangeNotification").Data);
            Assert.Equal("Success", (string)notification["status"]);
            Assert.Equal(new[] { "BAR1 False", "BAR2 True" }, notification["terminalStatuses"].Select(t => $"{t["code"]} {t["isActive"]}"));
            Assert.Equal(new[] { false, true }, new[] { "BAR1", "BAR2" }.Select(TestHost.Cloud.IsTerminalActive));
            // One unknown code makes the whole request fail, and the unknown code is named in
            // error.details.
            var refused = TestHost.Call("SetBatchTerminalStatus", "{\"disableTerminals\":[\"NONE\"],\"enableTerminals\":[\"BAR1\"]}");
            Assert.Equal(("Fail", "Terminal with code [NONE] is not found."), ((string)refused["status"], (string)refused["error"]["details"]));
            // A JSON null body is refused with Fail as well.
            Assert.Equal("Fail", (string)TestHost.Call("SetBatchTerminalStatus", "null")["status"]);
        }

        [Fact]
        public void TheJournalOfABatchCutShortIsRolledBackAtTheNextStart()
        {
            TestHost.StartPlugin().Dispose();
            // The journal is written as a batch cut short would leave it: BAR2 was on before the
            // batch, while the cloud configuration has BAR2 off.
            File.WriteAllText(DataFile("SetBatchTerminalStatus_OriginalStatuses.json"), "{\"BAR2\":true}");

            using var plugin = TestHost.Restart();

            // The next start puts BAR2 back to its recorded status both locally and in the cloud,
            // and then deletes the journal.
            Assert.True(IsActive("BAR2"));
            Assert.True(TestHost.Cloud.IsTerminalActive("BAR2"));
            Assert.False(File.Exists(DataFile("SetBatchTerminalStatus_OriginalStatuses.json")));
        }

        private static string DataFile(string name) => Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), name);

        private static JObject Saved() => JObject.Parse(File.ReadAllText(DataFile("config.json")));

        /// <summary>
        /// Reads the enabled flag of one terminal from GetTerminals; Single throws if the code is
        /// missing or appears twice.
        /// </summary>
        private static bool IsActive(string code) =>
            (bool)TestHost.Call("GetTerminals", "{}")["data"].Single(t => (string)t["code"] == code)["enabled"];

        /// <summary>A change made in the cloud's back office.</summary>
        private static void SetInCloud(string code, bool active)
        {
            // WebClient's UploadString POSTs the JSON body with terminalCode and status to the
            // cloud's internal set-status route, which changes the terminal without going through
            // the plug-in.
            using var web = new WebClient();
            web.UploadString(new Uri(TestHost.Cloud.Address, "api/internal/kor/terminal/set-status"),
                $"{{\"terminalCode\":\"{code}\",\"status\":{(active ? "true" : "false")}}}");
        }
    }
}
