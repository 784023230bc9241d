using System.Runtime.InteropServices;

namespace Torsavan.Product.Core.Bridge
{
    /// <summary>
    /// What the product Connect calls back on the task pane's proxy: stream frames for a request id, and
    /// already-wrapped responses and push events. Handed across COM, so it is visible to late binding.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IBridgeProxySink
    {
        void Chunk(string type, string requestId, string chunkJson);

        void Done(string type, string requestId);

        void Error(string type, string requestId, string errorMessage);

        void Response(string responseJson);
    }
}
