// Stand-in for the part of PowerPoint's Application object the task pane add-in reaches: COMAddIns, whose Item
// answers the loaded add-ins by ProgId with their Object. "Flowcharts.Connect" is answered only when a product host
// runs; its Object is the cross-process stand-in (RemoteConnect). Not PowerPoint.
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Torsavan.AiTaskPane;

namespace Torsavan.TaskPaneHost
{
    public sealed class PowerPointApplication
    {
        internal PowerPointApplication(RemoteConnect product)
        {
            var loaded = new Dictionary<string, COMAddIn> { [ComRegistration.AddInProgId] = new COMAddIn(null) };
            if (product != null)
            {
                loaded["Flowcharts.Connect"] = new COMAddIn(product);
            }
            COMAddIns = new COMAddIns(loaded);
        }

        public COMAddIns COMAddIns { get; }
    }

    public sealed class COMAddIns
    {
        private readonly Dictionary<string, COMAddIn> _loaded;

        internal COMAddIns(Dictionary<string, COMAddIn> loaded)
        {
            _loaded = loaded;
        }

        public COMAddIn Item(object index)
        {
            if (index is string progId && _loaded.TryGetValue(progId, out COMAddIn addIn))
            {
                return addIn;
            }
            // Office fails the call for a ProgId no add-in is registered under.
            throw new COMException("No COM add-in " + index, unchecked((int)0x80004005));
        }
    }

    public sealed class COMAddIn
    {
        internal COMAddIn(object obj)
        {
            Object = obj;
        }

        public object Object { get; set; }
    }
}
