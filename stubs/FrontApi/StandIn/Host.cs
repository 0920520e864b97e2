// Stand-in for the host's plug-in API, written for this project: what a driver (the example
// program, the tests) uses to play the host's part.
using Brarovo.Front.Api.CloudApi.Client;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Organization.Sections;

namespace Brarovo.Front.Api.StandIn;

/// <summary>
/// The in-memory host behind <see cref="PluginContext"/>. There is one per process; call
/// <see cref="Reset"/> before constructing a plug-in. Everything a plug-in asked of the host
/// (notifications, prints, error popups, log lines, shutdown requests) is recorded here.
/// </summary>
public static class Host
{
    // One set of services for the whole process: a plug-in may keep the references it read once.
    internal static readonly Log Log = new();
    internal static readonly NotificationService Notifications = new();
    internal static readonly IntegrationService Integration = new();
    internal static readonly OperationService Operations = new(Notifications);

    private static readonly object _gate = new();
    private static readonly List<string> _shutdownReasons = new();

    /// <summary>
    /// Forgets every order, button, operation, subscriber and record, sets the defaults
    /// (main terminal, no dialog answer, no log writer) and the data directory (created if missing).
    /// </summary>
    public static void Reset(string dataDirectory)
    {
        Directory.CreateDirectory(dataDirectory);
        Integration.DataDirectory = Path.GetFullPath(dataDirectory);
        Operations.Reset();
        Notifications.Reset();
        Log.Reset();
        CloudContext.Reset();
        CloudConnection.Reset();
        lock (_gate)
        {
            _shutdownReasons.Clear();
        }
    }

    /// <summary>
    /// Stores an order with its kitchen order (null: the order has none yet) and raises
    /// OrderChanged, then KitchenOrderChanged: Created the first time, Updated after. The host
    /// sets Revision (+1) and the kitchen order's BaseOrderId; to change an order, change the
    /// same objects and call this again.
    /// </summary>
    public static void AddOrUpdateOrder(Order order, KitchenOrder kitchenOrder = null) =>
        Operations.AddOrUpdateOrder(order, kitchenOrder);

    /// <summary>Removes the order and its kitchen order, raising Removed for both; false if unknown.</summary>
    public static bool RemoveOrder(Guid orderId) => Operations.RemoveOrder(orderId);

    /// <summary>Presses the first plug-ins menu button with this caption; false if there is none.</summary>
    public static bool PressPluginsMenuButton(string caption) => Operations.PressPluginsMenuButton(caption);

    /// <summary>Presses the first service menu button with this caption; false if there is none.</summary>
    public static bool PressServiceMenuButton(string caption) => Operations.PressServiceMenuButton(caption);

    /// <summary>Calls a registered external operation and returns its response; throws if none is registered.</summary>
    public static string CallExternalOperation(string serviceName, string operationName, string request) =>
        Operations.CallExternalOperation(serviceName, operationName, request);

    /// <summary>
    /// Plays the cloud: calls the [CloudOperation] method of this name that a plug-in registered
    /// through CloudContext (the last one registered) with the JSON as its argument, and returns
    /// its result as JSON (null for none); throws if none is registered.
    /// </summary>
    public static string CallCloudOperation(string operationName, string requestJson) =>
        CloudContext.Call(operationName, requestJson);

    /// <summary>
    /// The base address of the vendor cloud the cloud client calls and the connection status
    /// watches; http://localhost:5080/ unless set. Not changed by Reset.
    /// </summary>
    public static string CloudAddress { get; set; } = "http://localhost:5080/";

    /// <summary>
    /// What the user answers to every dialog: the number typed into an input dialog or the index
    /// chosen in a chooser. Null cancels the dialog.
    /// </summary>
    public static int? DialogAnswer
    {
        get => Operations.ViewManager.Answer;
        set => Operations.ViewManager.Answer = value;
    }

    /// <summary>
    /// The item the user picks in a chooser, by its text (one not offered cancels the chooser);
    /// when null, the chooser takes <see cref="DialogAnswer"/> as the index.
    /// </summary>
    public static string ChooserAnswer
    {
        get => Operations.ViewManager.Choice;
        set => Operations.ViewManager.Choice = value;
    }

    /// <summary>What GetHostTerminalSettings reports; true after Reset.</summary>
    public static bool IsMainTerminal
    {
        get => Operations.IsMainTerminal;
        set => Operations.IsMainTerminal = value;
    }

    /// <summary>Where log lines are copied as they are written (e.g. Console.Out); null after Reset.</summary>
    public static TextWriter LogWriter
    {
        get => Log.Writer;
        set => Log.Writer = value;
    }

    /// <summary>The restaurant's sections; each has a dish printer. Fill before the plug-in starts.</summary>
    public static List<IRestaurantSection> RestaurantSections => Operations.RestaurantSections;

    /// <summary>The product tag groups. Fill before the plug-in starts.</summary>
    public static List<IProductTagGroup> ProductTagGroups => Operations.ProductTagGroups;

    /// <summary>Every log line, "LEVEL text", oldest first.</summary>
    public static IReadOnlyList<string> LogLines => Log.Lines;

    /// <summary>The captions of the plug-ins menu buttons, in the order they were added.</summary>
    public static IReadOnlyList<string> PluginsMenuButtons => Operations.PluginsMenuCaptions;

    /// <summary>The captions of the service menu buttons, in the order they were added.</summary>
    public static IReadOnlyList<string> ServiceMenuButtons => Operations.ServiceMenuCaptions;

    /// <summary>The external operations registered, as (service name, operation name).</summary>
    public static IReadOnlyList<(string Service, string Operation)> ExternalOperations => Operations.ExternalOperationNames;

    /// <summary>Every external notification invoked (by anyone), oldest first.</summary>
    public static IReadOnlyList<(string Name, string Data)> ExternalNotifications => Operations.InvokedNotifications;

    /// <summary>Every document printed, as its markup text, oldest first.</summary>
    public static IReadOnlyList<(Printer Printer, string Text)> Prints => Operations.Prints;

    /// <summary>Every error popup shown, oldest first.</summary>
    public static IReadOnlyList<string> ErrorPopups => Operations.ViewManager.ErrorPopups;

    /// <summary>Every reason passed to PluginContext.Shutdown, oldest first; the process goes on.</summary>
    public static IReadOnlyList<string> ShutdownReasons
    {
        get
        {
            lock (_gate)
            {
                return _shutdownReasons.ToArray();
            }
        }
    }

    internal static void RecordShutdown(string reason)
    {
        lock (_gate)
        {
            _shutdownReasons.Add(reason);
        }
    }
}
