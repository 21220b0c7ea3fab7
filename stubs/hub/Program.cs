// Stands in for the hub (the HTTP server on the owner's machine that runs the agents), run by hand:
//   dotnet run --project stubs/hub -- [--host H] [--port P] [--seed fleet.json] [--state FILE]
//     [--server NAME --manager-name NAME [--runtime R] [--hub-server shared] --claim CODE [--revision REV]]
// prints its address and answers until stopped (Ctrl+C). With --server it is a hub just installed on that server
// (HubStandIn.Installed; with --hub-server shared, its manager on that server too) rather than the seed's fleet; with
// --state it keeps its fleet in FILE after each change and starts from it when it is there, as a hub started again
// starts from its database.
using Valberix.Stubs.Hub;

string host = "127.0.0.1", seed = Path.Combine(AppContext.BaseDirectory, "fleet.json"), manager = "manager";
string? state = null, server = null, runtime = null, claim = null, revision = null;
var port = 8765;
var shared = false;
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--host": host = args[i + 1]; break;
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--seed": seed = args[i + 1]; break;
        case "--state": state = args[i + 1]; break;
        case "--server": server = args[i + 1]; break;
        case "--manager-name": manager = args[i + 1]; break;
        case "--runtime": runtime = args[i + 1]; break;
        case "--claim": claim = args[i + 1]; break;
        case "--revision": revision = args[i + 1]; break;
        case "--hub-server": shared = args[i + 1] == "shared"; break;
        default: Console.Error.WriteLine($"unknown option {args[i]}"); return 2;
    }
}
if (state is not null && File.Exists(state)) (seed, server) = (state, null);
using var hub = HubStandIn.Start(host, port, seed, server is null ? null : HubStandIn.Installed(server, host, manager, runtime, claim, revision, shared));
// Kept at once, so that a hub started again before any change starts from this same fleet.
if (state is not null) hub.Change(_ => hub.StateFile = state);
Console.WriteLine(hub.Address);
using var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
stop.Wait();
return 0;
