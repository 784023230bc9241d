/*
 * Records a finished process run: exit code, optional output and error text, and elapsed time.
 */
using System;

namespace BriviNia.Core.Interfaces;

public sealed record ProcessRunResult(
    int ExitCode,
    string? StandardOutput,
    string? StandardError,
    TimeSpan Elapsed);
