using System.Text.Json.Nodes;
using Flowcharts.Core.Bridge;

namespace Flowcharts;

public sealed partial class Connect
{
    private void StartAi() { }
    private void StopAi() { }

    private Task<AiTurnStopChunk> RunAiTurnAsync(string type, JsonNode? payload, Action<JsonNode> chunk,
        CancellationToken cancellation) => throw new NotSupportedException(type);
}
