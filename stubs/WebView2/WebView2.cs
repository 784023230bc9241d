// Stand-in for Microsoft.Web.WebView2.WinForms.WebView2 (the Microsoft.Web.WebView2 package's WinForms control),
// since a browser can't run here. Only the members the task pane calls. EnsureCoreWebView2Async gives the control
// a CoreWebView2 (the page side) and raises CoreWebView2InitializationCompleted; a message the page posts
// (CoreWebView2.PostFromPage) raises WebMessageReceived on the control's thread. Not the real control.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private static readonly List<WebView2> s_open = new List<WebView2>();

        public WebView2()
        {
            lock (s_open) s_open.Add(this);
        }

        /// <summary>Stand-in only: the controls created and not yet disposed, so a host can reach their pages.</summary>
        public static IReadOnlyList<WebView2> OpenViews
        {
            get { lock (s_open) return s_open.ToArray(); }
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(environment, this);
                CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs(null));
            }
            return Task.FromResult(0);
        }

        internal void RaiseWebMessage(string json)
        {
            // The page's messages arrive on the control's UI thread, as with the real control.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => RaiseWebMessage(json)));
                return;
            }
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json));
        }

        protected override void Dispose(bool disposing)
        {
            lock (s_open) s_open.Remove(this);
            CoreWebView2 = null;
            base.Dispose(disposing);
        }
    }
}
