// Stand-in for the Microsoft.Web.WebView2.Core types (CoreWebView2, its environment and event arguments) of the
// Microsoft.Web.WebView2 package, since a browser can't run here. Only the members the task pane calls, plus the
// page's side: PostFromPage is what the page's window.chrome.webview.postMessage does. Every message posted to
// the page (PostWebMessageAsJson / AsString) is recorded in PostedMessages and printed to standard output as
// "pane <= {message}". Not the real browser.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using WinFormsWebView2 = Microsoft.Web.WebView2.WinForms.WebView2;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        private CoreWebView2Environment(string userDataFolder)
        {
            UserDataFolder = userDataFolder;
        }

        public string UserDataFolder { get; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, object options = null)
        {
            if (userDataFolder != null)
            {
                Directory.CreateDirectory(userDataFolder);
            }
            return Task.FromResult(new CoreWebView2Environment(userDataFolder));
        }
    }

    public sealed class CoreWebView2
    {
        private static readonly object s_console = new object();
        private readonly WinFormsWebView2 _owner;
        private readonly List<string> _posted = new List<string>();

        internal CoreWebView2(CoreWebView2Environment environment, WinFormsWebView2 owner)
        {
            Environment = environment;
            _owner = owner;
        }

        public CoreWebView2Environment Environment { get; }

        /// <summary>Stand-in only: every message posted to the page, in order (JSON text for both kinds).</summary>
        public IReadOnlyList<string> PostedMessages
        {
            get { lock (_posted) return _posted.ToArray(); }
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            new JavaScriptSerializer().DeserializeObject(webMessageAsJson); // the real control rejects bad JSON
            Record(webMessageAsJson);
        }

        public void PostWebMessageAsString(string webMessageAsString)
        {
            Record(new JavaScriptSerializer().Serialize(webMessageAsString));
        }

        /// <summary>Stand-in only: the page posts a message (JSON), raising the control's WebMessageReceived.</summary>
        public void PostFromPage(string webMessageAsJson)
        {
            _owner.RaiseWebMessage(webMessageAsJson);
        }

        private void Record(string json)
        {
            lock (_posted) _posted.Add(json);
            lock (s_console) Console.Out.WriteLine("pane <= " + json);
        }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json)
        {
            WebMessageAsJson = json;
        }

        public string WebMessageAsJson { get; }
    }

    public sealed class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2InitializationCompletedEventArgs(Exception initializationException)
        {
            InitializationException = initializationException;
        }

        public bool IsSuccess => InitializationException == null;

        public Exception InitializationException { get; }
    }
}
