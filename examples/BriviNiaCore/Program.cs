// Example for 001_BriviNiaCore: migrates an activation-state file and parses an update channel.
// Usage: dotnet run --project examples/BriviNiaCore -- <activation-state.json> [channel]
using System.Text.Json;
using BriviNia.Core.Models.Updates;
using BriviNia.Core.Updates;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: <activation-state.json> [channel]");
    return 2;
}

var document = JsonSerializer.Deserialize<ActivationStateDocument>(File.ReadAllText(args[0]))
               ?? new ActivationStateDocument();
var migrated = ActivationStateMigrator.UpgradeToCurrent(document);
Console.WriteLine(JsonSerializer.Serialize(migrated, new JsonSerializerOptions { WriteIndented = true }));

var channel = UpdateChannelExtensions.ParseOrDefault(args.Length > 1 ? args[1] : null, UpdateChannel.Stable);
Console.WriteLine($"channel: {channel.ToWireString()}");
return 0;
