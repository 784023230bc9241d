// Stand-in for PowerPoint as host of the task pane add-in (PowerPoint is a host program; it can't run here). It
// does PowerPoint's part for this add-in and no more: registers the add-in for the current user
// (ComRegistration.Register, into Mono's own registry), loads the class the registry names for
// Torsavan.AiTaskPane.Connect, calls OnConnection with a stand-in Application whose COMAddIns answers
// "Flowcharts.Connect", shows the add-in's task pane in a window, and posts each line of standard input to the pane
// as the pane's page would (the WebView2 stand-in prints every message posted back to the page as "pane <= ...").
// At the end of input it waits for open streams to finish, calls OnDisconnection and stops the product host.
//
// Usage: mono Torsavan.TaskPaneHost.exe [<product host command> [args...]]
//   e.g. xvfb-run -a mono Torsavan.TaskPaneHost.exe dotnet PowerPointHost.dll --bridge
// With no command, no product add-in is loaded and every pane message is answered with an error frame.
// The product host speaks the JSON-lines protocol described in RemoteConnect.cs.
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Torsavan.AiTaskPane;

namespace Torsavan.TaskPaneHost
{
    internal static class Program
    {
        private const int ExtCmStartup = 1;
        private const int ExtDmHostShutdown = 0;

        [STAThread]
        private static int Main(string[] args)
        {
            Log.Logger = new LoggerConfiguration().MinimumLevel.Information().WriteTo.Sink(new StandardErrorSink()).CreateLogger();
            RemoteConnect product = args.Length > 0 ? RemoteConnect.Start(args[0], args.Skip(1).ToArray()) : null;
            var application = new PowerPointApplication(product);

            ComRegistration.Register();
            object connect = CreateRegisteredAddIn(ComRegistration.AddInProgId);
            var window = new Form { Text = "PowerPoint (stand-in)", Width = 900, Height = 600 };
            window.Shown += (sender, e) =>
            {
                Array custom = new object[0];
                Invoke(connect, "OnConnection", application, ExtCmStartup, application.COMAddIns.Item(ComRegistration.AddInProgId), custom);
                // PowerPoint shows the add-in's task pane docked in its window.
                WebView2 pane = WebView2.OpenViews.Last();
                Control paneRoot = pane;
                while (paneRoot.Parent != null) paneRoot = paneRoot.Parent;
                paneRoot.Dock = DockStyle.Right;
                paneRoot.Width = 400;
                window.Controls.Add(paneRoot);
                new Thread(() => FeedPane(window, pane, connect, product)) { IsBackground = true }.Start();
            };
            Application.Run(window);
            return 0;
        }

        /// <summary>Posts each line of standard input to the pane on its UI thread, one after the other.</summary>
        private static void FeedPane(Form window, WebView2 pane, object connect, RemoteConnect product)
        {
            try
            {
                while ((bool)window.Invoke(new Func<bool>(() => pane.CoreWebView2 == null)))
                {
                    Thread.Sleep(20);
                }

                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0) continue;
                    window.Invoke(new Action(() =>
                    {
                        Console.Out.WriteLine("page => " + line);
                        pane.CoreWebView2.PostFromPage(line);
                    }));
                }

                product?.WaitForOpenStreams(TimeSpan.FromMinutes(2));
                window.Invoke(new Action(() =>
                {
                    Array custom = new object[0];
                    Invoke(connect, "OnDisconnection", ExtDmHostShutdown, custom);
                }));
                product?.Dispose();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("TaskPaneHost: " + ex);
            }
            window.BeginInvoke(new Action(window.Close));
        }

        /// <summary>Creates the add-in as COM would: ProgId to CLSID to InprocServer32's CodeBase and Class.</summary>
        private static object CreateRegisteredAddIn(string progId)
        {
            string clsid;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + progId + @"\CLSID"))
            {
                clsid = (string)key.GetValue("");
            }
            using (RegistryKey server = Registry.CurrentUser.OpenSubKey(@"Software\Classes\CLSID\" + clsid + @"\InprocServer32"))
            {
                return Assembly.LoadFrom((string)server.GetValue("CodeBase")).CreateInstance((string)server.GetValue("Class"), false);
            }
        }

        private static object Invoke(object target, string method, params object[] args)
        {
            return target.GetType().InvokeMember(method, BindingFlags.InvokeMethod, null, target, args);
        }

        /// <summary>Writes the add-in's log to standard error, so standard output carries only pane traffic.</summary>
        private sealed class StandardErrorSink : ILogEventSink
        {
            public void Emit(LogEvent logEvent)
            {
                Console.Error.WriteLine("[" + logEvent.Level + "] " + logEvent.RenderMessage()
                    + (logEvent.Exception != null ? " " + logEvent.Exception.Message : ""));
            }
        }
    }
}
