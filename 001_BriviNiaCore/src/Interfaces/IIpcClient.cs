/*
 * Contract for sending a method call with optional parameters to a named pipe and for checking
 * reachability. Responses carry an id, a result or an error.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BriviNia.Core.Interfaces;

public sealed record IpcError(int Code, string Message);

public sealed record IpcResponse(string? Id, object? Result, IpcError? Error);

public interface IIpcClient
{
    Task<IpcResponse> SendCommandAsync(
        string pipeName,
        string method,
        object? @params = null,
        CancellationToken ct = default);

    Task<bool> IsReachableAsync(string pipeName, CancellationToken ct = default);
}
