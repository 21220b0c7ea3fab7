// Stands in for the hub (the HTTP server on the owner's machine that runs the agents), run by hand:
//   dotnet run --project stubs/hub -- [--host H] [--port P] [--seed fleet.json]
// prints its address and answers until stopped (Ctrl+C).
using Valberix.Stubs.Hub;

string host = "127.0.0.1", seed = Path.Combine(AppContext.BaseDirectory, "fleet.json");
var port = 8765;
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--host": host = args[i + 1]; break;
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--seed": seed = args[i + 1]; break;
        default: Console.Error.WriteLine($"unknown option {args[i]}"); return 2;
    }
}
using var hub = HubStandIn.Start(host, port, seed);
Console.WriteLine(hub.Address);
using var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
stop.Wait();
return 0;
