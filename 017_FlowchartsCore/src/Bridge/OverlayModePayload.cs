/*
 * Carries an overlay mode message for System.Text.Json, where Mode is required and the other
 * fields are optional.
 */
using System.Text.Json.Serialization;

namespace Flowcharts.Core.Bridge
{
    public sealed record OverlayModePayload
    {
        public required string Mode { get; init; }
        /// <summary>
        /// Never-ignore keeps Family in the JSON even when it is null, overriding any
        /// serializer-wide setting that ignores nulls.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public string? Family { get; init; }
        public string? ShapeId { get; init; }
        public int? Count { get; init; }
    }
}
