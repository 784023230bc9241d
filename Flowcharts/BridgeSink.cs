using System.Reflection;

namespace Flowcharts;

/// <summary>
/// The pane-side sink that BridgeProxy hands over (IBridgeProxySink: Chunk, Done, Error, Response),
/// reached late-bound as COM would, including members the sink implements explicitly.
/// </summary>
internal sealed class BridgeSink(object target)
{
    public object Target { get; } = target;

    public void Chunk(string type, string requestId, string chunkJson) => Call("Chunk", type, requestId, chunkJson);
    public void Done(string type, string requestId) => Call("Done", type, requestId);
    public void Error(string type, string requestId, string message) => Call("Error", type, requestId, message);
    public void Response(string responseJson) => Call("Response", responseJson);

    private void Call(string name, params object[] args)
    {
        var type = Target.GetType();
        var method = type.GetMethod(name)
                     ?? type.GetInterfaces().Select(i => i.GetMethod(name)).FirstOrDefault(m => m is not null)
                     ?? throw new MissingMethodException(type.FullName, name);
        try
        {
            method.Invoke(Target, args);
        }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        {
            throw ex.InnerException;
        }
    }
}
