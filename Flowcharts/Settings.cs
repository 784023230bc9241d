using System.Text.Json;

namespace Flowcharts;

/// <summary>
/// The add-in's settings: flowcharts.settings.json beside the assembly, each value overridable by
/// an environment variable (FLOWCHARTS_GATEWAY_URL, FLOWCHARTS_RELAY_URL, FLOWCHARTS_SENTRY_DSN).
/// </summary>
public sealed record Settings(string GatewayBaseUrl, string RelayBaseUrl, string SentryDsn)
{
    public static Settings Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "flowcharts.settings.json");
        var file = File.Exists(path)
            ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))
            : null;
        return new Settings(
            Environment.GetEnvironmentVariable("FLOWCHARTS_GATEWAY_URL") ?? file?.GatewayBaseUrl ?? "",
            Environment.GetEnvironmentVariable("FLOWCHARTS_RELAY_URL") ?? file?.RelayBaseUrl ?? "",
            Environment.GetEnvironmentVariable("FLOWCHARTS_SENTRY_DSN") ?? file?.SentryDsn ?? "");
    }
}
