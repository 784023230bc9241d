using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Torsavan.Product.Core.Services.Resilience;

namespace Torsavan.AiTaskPane
{
    /// <summary>
    /// The add-in class PowerPoint loads (registered by <see cref="ComRegistration"/>). On connection it heals
    /// this install's demoted add-ins and opens the task pane, whose bridge reaches the product add-in through
    /// the application's COMAddIns.
    /// </summary>
    [ComVisible(true)]
    [Guid("5F2B6E2C-AED8-4F8A-B1D4-7A3F95C68E22")]
    [ProgId(ComRegistration.AddInProgId)]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    public sealed class Connect
    {
        private TaskPaneControl _taskPane;

        public void OnConnection(object application, int connectMode, object addInInst, ref Array custom)
        {
            // The install root is the folder this add-in was registered from.
            DemotedAddinHealer.RepairForCurrentUser("PowerPoint", Path.GetDirectoryName(typeof(Connect).Assembly.Location));
            _taskPane = new TaskPaneControl(() => application.GetType().InvokeMember("COMAddIns",
                BindingFlags.GetProperty, null, application, null));
        }

        public void OnDisconnection(int removeMode, ref Array custom)
        {
            _taskPane?.Dispose();
            _taskPane = null;
        }
    }
}
