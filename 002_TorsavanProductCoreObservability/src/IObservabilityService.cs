/*
 * Declares one host's reporting surface. Init takes ObservabilityOptions, and IsInitialized
 * reports its state. The service then takes captured exceptions and messages, breadcrumbs, user
 * and tag settings, numeric samples, and timed operations that end when disposed. GetTraceHeaders
 * yields headers that ContinueTraceFromHeadersAsync can run work under.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Torsavan.Product.Core.Observability;

/// <summary>
/// Crash reporting, breadcrumbs, tags and tracing for one host, whatever backs them.
/// </summary>
public interface IObservabilityService
{
    bool IsInitialized { get; }

    void Init(ObservabilityOptions options);

    void Shutdown();

    void CaptureException(Exception exception, IReadOnlyDictionary<string, object>? context = null);

    void CaptureMessage(
        string message,
        ObservabilitySeverity level = ObservabilitySeverity.Information,
        IReadOnlyDictionary<string, object>? context = null,
        IReadOnlyDictionary<string, string>? tags = null);

    /// <summary>
    /// Every argument is required here, unlike in the overload above, so a caller adding
    /// attachments must pass level, context and tags explicitly, with null allowed for context and
    /// tags.
    /// </summary>
    void CaptureMessage(
        string message,
        ObservabilitySeverity level,
        IReadOnlyDictionary<string, object>? context,
        IReadOnlyDictionary<string, string>? tags,
        IReadOnlyList<ObservabilityAttachment> attachments);

    void AddBreadcrumb(ObservabilityBreadcrumb breadcrumb);

    void SetUser(string? idHash);

    void SetTag(string key, string value);

    void EmitSample(
        string name,
        string op,
        IReadOnlyDictionary<string, double> numbers,
        IReadOnlyDictionary<string, string>? tags = null);

    IObservabilityOperation BeginOperation(string name, string op);

    Task<T> WithTraceAsync<T>(string name, string op, Func<Task<T>> fn);

    ObservabilityTraceHeaders GetTraceHeaders();

    Task<T> ContinueTraceFromHeadersAsync<T>(ObservabilityTraceHeaders? headers, Func<Task<T>> fn);

    string NewAuthFlowId();

    Task<T> WithAuthFlowIdAsync<T>(string? authFlowId, Func<Task<T>> fn);
}
