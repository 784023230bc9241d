/*
 * Sends typed messages to a web view and registers handlers by type; each handler takes a string
 * and may return a reply object.
 */
namespace BriviNia.Core.Interfaces;

public interface IWebViewBridge
{
    Task SendMessageAsync(string type, object? payload);
    void RegisterHandler(string type, Func<string, Task<object?>> handler);
}
