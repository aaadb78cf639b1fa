// Stand-in for the game's development server: `dotnet run --project stubs/DevelopmentServer -- --port 7777`.
namespace MMO.Stubs;

internal static class Program
{
    /// <summary>Serves until Ctrl+C; port 0 binds a free port, printed at start.</summary>
    private static void Main(string[] args)
    {
        int port = 7777;
        int portIndex = Array.IndexOf(args, "--port");
        if (portIndex >= 0 && portIndex + 1 < args.Length) port = int.Parse(args[portIndex + 1]);

        using DevelopmentServer server = DevelopmentServer.Start(port);
        Console.WriteLine($"listening on 127.0.0.1:{server.Port}");
        using ManualResetEventSlim stop = new();
        Console.CancelKeyPress += (_, eventArgs) =>
        {
            eventArgs.Cancel = true;
            stop.Set();
        };
        stop.Wait();
    }
}
