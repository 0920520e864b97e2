/*
 * Checks what starting the plug-in does to the Host: the database file in the data directory, the
 * external operations and menu buttons it registers, and the shutdown request when it is disabled.
 * It also checks how the shipped grill template renders. The first two tests start the plug-in
 * through TestHost.StartPlugin, which resets the Host onto a new data directory first.
 */
using System.IO;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Razor;
using Brarovo.Front.Api.KdsBalancerPlugin.Services;
using Brarovo.Front.Api.StandIn;
using Xunit;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Tests
{
    public sealed class StartTests
    {
        [Fact]
        public void ConstructorCreatesTheDatabaseAndRegistersOperationsAndButtons()
        {
            using var plugin = TestHost.StartPlugin();
            Assert.Empty(Host.ShutdownReasons);
            Assert.True(File.Exists(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "Application.db")));
            // Operations are sorted ordinally before comparing, so registration order does not
            // matter, and only those under the plug-in's service name count.
            Assert.Equal(new[] { "Bump", "ChangeTerminalStatus", "GetLastOrders", "GetTerminalStatus", "GetTerminals", "SetBatchTerminalStatus" },
                Host.ExternalOperations.Where(o => o.Service == "Brarovo.Front.Api.KDSBalancerPlugin").Select(o => o.Operation).OrderBy(o => o, StringComparer.Ordinal));
            var buttons = new[] { "KDS: обновить конфигурацию", "KDS: сбросить все заказы", "KDS: сбросить заказы терминала", "KDS: сбросить заказ" };
            // The same four buttons, in this order, must appear in both the plugins menu and the
            // service menu.
            Assert.Equal(buttons, Host.PluginsMenuButtons);
            Assert.Equal(buttons, Host.ServiceMenuButtons);
        }

        [Fact]
        public void ADisabledPluginAsksTheHostToShutDown()
        {
            // The setting is process-wide, so its old value is kept and restored in finally;
            // otherwise later tests would start a disabled plug-in.
            var enabled = Properties.Settings.Default["IsEnabled"];
            Properties.Settings.Default["IsEnabled"] = false;
            try
            {
                using var plugin = TestHost.StartPlugin();
                // Exactly one shutdown reason is expected, not merely one among others.
                Assert.Equal(new[] { "Плагин не настроен для запуска" }, Host.ShutdownReasons);
            }
            finally
            {
                Properties.Settings.Default["IsEnabled"] = enabled;
            }
        }

        [Fact]
        public void TheShippedSpecialGrillTemplateRendersAGrillSlip()
        {
            // Compiled as the plug-in's constructor compiles it.
            var razor = new RazorRunnerService();
            // Registers the plug-in assembly and Newtonsoft.Json as references before the template
            // is compiled.
            razor.UpdateRazorAssemblyReference(typeof(PluginContext).Assembly.ManifestModule.Name,
                new List<string> { typeof(Newtonsoft.Json.JsonConvert).Assembly.ManifestModule.Name });
            var path = Path.Combine(Path.GetDirectoryName(typeof(KDSBalancerPlugin).Assembly.Location), "Templates", "SpecialGrill.cshtml");
            razor.Compile(File.ReadAllText(path), "SpecialGrillTemplate", typeof(SpecGrillModel));
            var item = new KitchenOrderProductItem { Product = new Product { Name = "Бургер" }, Amount = 2 };

            var slip = razor.RunCompile("SpecialGrillTemplate", new SpecGrillModel
            {
                KitchenOrder = new KitchenOrder { Number = 7, OriginName = "DELIVERY" },
                KitchenOrderProductItem = item,
                LineName = "Гриль",
                CashName = "Касса 1",
                IsCancel = true,
                Modifiers = new() { (null, 0m, Guid.NewGuid(), "Лук", 1m, false, false), (null, 2m, Guid.NewGuid(), "Сыр", 0m, false, false) },
            });

            // Order number 7 must appear zero-padded inside f2 tags, amount 2 as "2 x", Лук as a
            // removal and Сыр with its 2 as an addition, and IsCancel must add the cancel marker.
            foreach (var line in new[] { "<f2>07</f2>", "DELIVERY Гриль", "Касса 1", "***ОТМЕНА***", "2 x Бургер", "БЕЗ Лук", "ДОБАВИТЬ 2 Сыр" })
            {
                Assert.Contains(line, slip);
            }
        }
    }
}
