using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Serilog;
using Torsavan.Product.Core.Infrastructure;

namespace Torsavan.AiTaskPane
{
    /// <summary>
    /// The task pane's control: hosts the WebView2 with the pane's page and the <see cref="BridgeProxy"/> that
    /// relays the page's messages to the product add-in.
    /// </summary>
    [ComVisible(true)]
    [Guid("3FE8A09B-7C2D-4F1E-A55B-3DA8C92E6B41")]
    [ProgId("Torsavan.AiTaskPaneControl")]
    public sealed class TaskPaneControl : UserControl
    {
        // One browser environment per process: a pane opened while another is still creating it shares
        // that creation rather than starting a second one.
        private static readonly SingleFlightInstance<CoreWebView2Environment> s_environment =
            new SingleFlightInstance<CoreWebView2Environment>(() => CoreWebView2Environment.CreateAsync(null,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Torsavan", "WebView2")));

        private readonly WebView2 _webView;
        private readonly BridgeProxy _bridge;

        internal TaskPaneControl(Func<object> resolveAppCOMAddIns)
        {
            // The pane's windows are created under per-monitor-v2 awareness, whatever the host's thread uses.
            using (DpiAwarenessScope.PerMonitorV2())
            {
                _webView = new WebView2 { Dock = DockStyle.Fill };
                Controls.Add(_webView);
            }

            _bridge = new BridgeProxy(_webView, resolveAppCOMAddIns);
            _webView.CoreWebView2InitializationCompleted += (sender, e) =>
            {
                if (e.IsSuccess)
                {
                    _bridge.RegisterAsPushSink();
                }
                else
                {
                    Log.Warning(e.InitializationException, "[TaskPaneControl] WebView2 failed to start");
                }
            };
            StartWebView();
        }

        private async void StartWebView()
        {
            try
            {
                await _webView.EnsureCoreWebView2Async(await s_environment.GetAsync());
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[TaskPaneControl] WebView2 could not start");
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _bridge.UnregisterAsPushSink();
            }
            base.Dispose(disposing);
        }
    }
}
