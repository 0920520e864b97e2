using System.Configuration;
using System.Reflection;
using System.Text.RegularExpressions;
using Brarovo.Front.Api.KdsBalancerPlugin;
using Brarovo.Front.Api.StandIn;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.KdsExample
{
    /// <summary>
    /// Plays the host for the KDS balancer plug-in on the stand-in host: sets up the host, hands
    /// the plug-in its settings, constructs it and runs the commands read from standard input
    /// (README), printing what the plug-in sends back.
    /// </summary>
    internal static class Program
    {
        private const string ServiceName = "Brarovo.Front.Api.KDSBalancerPlugin";

        private static readonly object _newsGate = new();
        private static int _notificationsShown, _printsShown, _popupsShown, _shutdownsShown;

        /// <summary>Usage: KdsExample.exe [data directory, default &lt;temp&gt;/kds-example].</summary>
        private static int Main(string[] args)
        {
            var dataDirectory = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "kds-example");
            Host.Reset(dataDirectory);
            Host.LogWriter = Console.Out;
            SetUpHost(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "host.json"));
            LoadPluginSettings(typeof(KDSBalancerPlugin).Assembly);
            Console.WriteLine($"host: data directory {Path.GetFullPath(dataDirectory)}, cloud {Host.CloudAddress}");

            var plugin = new KDSBalancerPlugin();
            if (ShowNews())
            {
                plugin.Dispose();
                return 1;
            }

            Console.WriteLine("host: plug-in started");
            var orders = new OrderFiles();
            // What the plug-in does in the background is printed as it comes.
            using var newsTimer = new Timer(_ => ShowNews(), null, 200, 200);
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    Run(line.Trim(), orders);
                }
                catch (Exception e)
                {
                    Console.WriteLine($"host: {e.GetType().Name}: {e.Message}");
                }

                ShowNews();
            }

            plugin.Dispose();
            Console.WriteLine("host: plug-in disposed");
            return 0;
        }

        private static void Run(string line, OrderFiles orders)
        {
            // Words are split at spaces; a word with spaces goes in double quotes. `call` takes
            // the rest of the line as its JSON.
            var words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<Match>()
                .Select(match => match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value).ToArray();
            if (words.Length == 0 || words[0].StartsWith("#"))
            {
                return;
            }

            switch (words[0])
            {
                case "order" when words.Length == 2:
                    var changed = orders.Apply(words[1]);
                    Console.WriteLine($"host: order {changed.Number} is kitchen order {changed.Id}, revision {changed.Revision}");
                    return;
                case "call" when words.Length >= 2:
                    var request = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(2) ?? "";
                    Console.WriteLine($"host: {words[1]} answered {Host.CallExternalOperation(ServiceName, words[1], request)}");
                    return;
                case "button" when words.Length is 2 or 3:
                case "service-button" when words.Length is 2 or 3:
                    Host.DialogAnswer = words.Length == 3 && int.TryParse(words[2], out var number) ? number : null;
                    Host.ChooserAnswer = words.Length == 3 && Host.DialogAnswer == null ? words[2] : null;
                    var pressed = words[0] == "button" ? Host.PressPluginsMenuButton(words[1]) : Host.PressServiceMenuButton(words[1]);
                    Console.WriteLine(pressed ? $"host: pressed {words[1]}" : $"host: no button {words[1]}");
                    return;
                case "cloud" when words.Length == 3:
                    Console.WriteLine($"host: cloud {words[1]} answered {Host.CallCloudOperation(words[1], File.ReadAllText(words[2])) ?? "nothing"}");
                    return;
                case "show" when words.Length == 2:
                    var kitchenOrder = PluginContext.Operations.GetKitchenOrders(true).FirstOrDefault(k => k.Number == int.Parse(words[1]))
                        ?? throw new ArgumentException($"no kitchen order {words[1]}");
                    Console.WriteLine($"host: kitchen order {kitchenOrder.Id}, revision {kitchenOrder.Revision}, {kitchenOrder.ProcessingStatus}");
                    foreach (var data in kitchenOrder.ExternalData)
                    {
                        Console.WriteLine($"{data.Key} = {data.Value?.Value}");
                    }

                    return;
                case "wait" when words.Length == 2:
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture)));
                    return;
                default:
                    Console.WriteLine("host: commands: order FILE | call OPERATION JSON | button \"CAPTION\" [ANSWER] | " +
                        "service-button \"CAPTION\" [ANSWER] | cloud OPERATION FILE | show NUMBER | wait SECONDS | quit");
                    return;
            }
        }

        /// <summary>
        /// Prints what the plug-in asked of the host since the last call: external notifications,
        /// printed documents, error popups and shutdown requests; true if it asked to shut down.
        /// </summary>
        private static bool ShowNews()
        {
            lock (_newsGate)
            {
                foreach (var (name, data) in Host.ExternalNotifications.Skip(_notificationsShown))
                {
                    _notificationsShown++;
                    Console.WriteLine($"host: notification {name}: {data}");
                }

                foreach (var (printer, text) in Host.Prints.Skip(_printsShown))
                {
                    _printsShown++;
                    Console.WriteLine($"host: printed on the printer of section {printer.Section?.Id.ToString() ?? "(default)"}:{Environment.NewLine}{text}");
                }

                foreach (var popup in Host.ErrorPopups.Skip(_popupsShown))
                {
                    _popupsShown++;
                    Console.WriteLine($"host: error popup: {popup}");
                }

                foreach (var reason in Host.ShutdownReasons.Skip(_shutdownsShown))
                {
                    _shutdownsShown++;
                    Console.WriteLine($"host: the plug-in asks to shut down: {reason}");
                }

                return _shutdownsShown > 0;
            }
        }

        /// <summary>
        /// What the host knows before the plug-in starts: whether it is the main terminal, the
        /// restaurant's sections and the product tag groups.
        /// </summary>
        private static void SetUpHost(string path)
        {
            var host = JObject.Parse(File.ReadAllText(path));
            Host.IsMainTerminal = (bool)host["isMainTerminal"];
            Host.RestaurantSections.AddRange(host["restaurantSections"].Select(id => new RestaurantSection { Id = (Guid)id }));
            Host.ProductTagGroups.AddRange(host["productTagGroups"].Select(name => new ProductTagGroup { Name = (string)name }));
        }

        /// <summary>
        /// A host gives a plug-in the settings of its own .dll.config. On .NET Framework that is
        /// the configuration file of the plug-in's AppDomain; Mono's settings provider reads only
        /// the entry assembly's .config, so the values are read here and set on the plug-in's
        /// settings object.
        /// </summary>
        private static void LoadPluginSettings(Assembly plugin)
        {
            var settingsType = plugin.GetType(plugin.GetName().Name + ".Properties.Settings", true);
            var settings = (ApplicationSettingsBase)settingsType.GetProperty("Default").GetValue(null);
            var section = (ClientSettingsSection)ConfigurationManager.OpenExeConfiguration(plugin.Location)
                .GetSection("applicationSettings/" + settingsType.FullName);
            foreach (SettingElement element in section.Settings)
            {
                var value = new SettingsPropertyValue(settings.Properties[element.Name])
                {
                    SerializedValue = element.SerializeAs == SettingsSerializeAs.Xml ? element.Value.ValueXml.InnerXml : element.Value.ValueXml.InnerText,
                };
                settings[element.Name] = value.PropertyValue;
            }
        }
    }
}
