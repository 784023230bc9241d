// Stand-in servers for what can't be had here (the AI gateway, sign-in, the relay and Sentry's envelope endpoint).
// They listen on 127.0.0.1 only; the program's settings point at them. Not the real services.
namespace Torsavan.StandInServers;

public static class StandInServers
{
    /// <summary>Starts every stand-in endpoint on 127.0.0.1 at the given port (0: any free port).</summary>
    public static WebApplication Start(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.UseWebSockets();
        // Each stand-in maps its own endpoints here.
        app.MapSentryEnvelopes();
        app.MapAiGateway();
        app.MapRelay();
        app.MapSignIn();
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    /// <summary>The base address the started application listens on.</summary>
    public static string BaseAddress(this WebApplication app) => app.Urls.First();
}
