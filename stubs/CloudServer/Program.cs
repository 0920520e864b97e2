// Stand-in for the vendor cloud and the combo service, written for this project: the console
// program. Usage: CloudServer.exe [state file, default example/data/kds-config.json] [port, default 5080]
namespace Brarovo.Front.Api.StandIn;

internal static class Program
{
    private static void Main(string[] args)
    {
        var stateFile = args.Length > 0 ? args[0] : "example/data/kds-config.json";
        var port = args.Length > 1 ? int.Parse(args[1]) : 5080;
        using var server = new CloudServer(stateFile, port) { Log = Console.Out };
        Console.WriteLine($"Cloud stand-in on {server.Address} with {Path.GetFullPath(stateFile)}; Ctrl+C stops it.");
        Thread.Sleep(Timeout.Infinite);
    }
}
