/*
 * One install log entry as an immutable record. Its properties serialize under explicit camel-case
 * JSON names through System.Text.Json, whatever naming policy the serializer uses.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BriviNia.Core.Models.Install;

/// <summary>
/// Only timestamp, operation id, event type, component and version are required. Every other field
/// defaults to null, so each event sets just the fields that apply to it.
/// </summary>
public sealed record InstallEvent(
    [property: JsonPropertyName("timestampUtc")] DateTimeOffset TimestampUtc,
    [property: JsonPropertyName("operationId")] Guid OperationId,
    [property: JsonPropertyName("eventType")] InstallEventType EventType,
    [property: JsonPropertyName("component")] string Component,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("exitCode")] int? ExitCode = null,
    [property: JsonPropertyName("activationState")] string? ActivationState = null,
    [property: JsonPropertyName("prerequisiteSideEffects")] IReadOnlyList<string>? PrerequisiteSideEffects = null,
    [property: JsonPropertyName("durationMs")] long? DurationMs = null,
    [property: JsonPropertyName("errorMessage")] string? ErrorMessage = null);
