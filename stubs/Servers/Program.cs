// Stand-in servers (AI gateway, sign-in, relay, Sentry envelopes) started alone: dotnet run --project stubs/Servers -- <port>
using Torsavan.StandInServers;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var app = StandInServers.Start(port);
Console.WriteLine($"stand-in servers listening on {app.BaseAddress()}");
app.WaitForShutdown();
