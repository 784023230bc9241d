// Stand-in for COM's cross-process call to the product add-in Flowcharts.Connect, which lives in another process
// here: stubs/PowerPointHost, started as a child process. It has the six methods BridgeProxy late-binds and forwards
// each to the child as one JSON line; sink callbacks come back as JSON lines. Not COM.
//
// Protocol (UTF-8, one JSON object per line; the child writes nothing else to standard output, logs go to stderr):
//   host -> child (child's stdin), one line per call, calls one at a time:
//     {"call":"IsBridgeStream","args":["<type>"]}
//     {"call":"HandleBridgeRequest","args":["<pane message JSON text>","$sink"]}
//     {"call":"HandleBridgeStream","args":["<pane message JSON text>","$sink"]}
//     {"call":"CancelBridgeStream","args":["<streamId>"]}
//     {"call":"RegisterBridgePushSink","args":["$sink"]}
//     {"call":"ClearBridgePushSink","args":["$sink"]}
//   "$sink" stands for the pane's IBridgeProxySink; the child stands one sink object for it, the same object on
//   every call, so ClearBridgePushSink matches what RegisterBridgePushSink registered.
//   child -> host (child's stdout):
//     {"result":<value>}   exactly one per call, when the call returns: true/false for IsBridgeStream, null for
//                          the others;
//     {"error":"<message>"} instead of a result when the call threw;
//     {"sink":"Chunk","args":["<type>","<requestId>","<chunk JSON text>"]}
//     {"sink":"Done","args":["<type>","<requestId>"]}
//     {"sink":"Error","args":["<type>","<requestId>","<message>"]}
//     {"sink":"Response","args":["<response or push JSON text>"]}
//                          a sink call, at any time (before a call's result, or later from another thread); a
//                          stream, cancelled or not, ends with Done or Error.
//   When its stdin closes the child finishes (flushes what it has to say) and exits.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Torsavan.Product.Core.Bridge;

namespace Torsavan.TaskPaneHost
{
    public sealed class RemoteConnect : IDisposable
    {
        private const string SinkArg = "$sink";
        private readonly Process _process;
        private readonly StreamWriter _input;
        private readonly Thread _reader;
        private readonly BlockingCollection<Dictionary<string, object>> _results = new BlockingCollection<Dictionary<string, object>>();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly object _call = new object();
        private readonly HashSet<string> _openStreams = new HashSet<string>(StringComparer.Ordinal);
        private IBridgeProxySink _sink;

        private RemoteConnect(Process process)
        {
            _process = process;
            _input = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true };
            _reader = new Thread(ReadChild) { IsBackground = true };
            _reader.Start();
        }

        internal static RemoteConnect Start(string fileName, string[] arguments)
        {
            var start = new ProcessStartInfo(fileName, string.Join(" ", arguments.Select(Quote)))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = new UTF8Encoding(false),
            };
            return new RemoteConnect(Process.Start(start));
        }

        public bool IsBridgeStream(string type) => (bool)Call("IsBridgeStream", type);

        public void HandleBridgeRequest(string json, IBridgeProxySink sink)
        {
            _sink = sink;
            Call("HandleBridgeRequest", json, SinkArg);
        }

        public void HandleBridgeStream(string json, IBridgeProxySink sink)
        {
            _sink = sink;
            string id = (_json.DeserializeObject(json) as Dictionary<string, object>)?["id"] as string ?? "";
            lock (_openStreams) _openStreams.Add(id);
            try
            {
                Call("HandleBridgeStream", json, SinkArg);
            }
            catch
            {
                lock (_openStreams) _openStreams.Remove(id);
                throw;
            }
        }

        public void CancelBridgeStream(string streamId) => Call("CancelBridgeStream", streamId);

        public void RegisterBridgePushSink(IBridgeProxySink sink)
        {
            _sink = sink;
            Call("RegisterBridgePushSink", SinkArg);
        }

        public void ClearBridgePushSink(IBridgeProxySink sink) => Call("ClearBridgePushSink", SinkArg);

        /// <summary>Waits until every stream started has ended with Done or Error, or the timeout passes.</summary>
        internal void WaitForOpenStreams(TimeSpan timeout)
        {
            DateTime until = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < until && !_results.IsAddingCompleted)
            {
                lock (_openStreams) if (_openStreams.Count == 0) return;
                Thread.Sleep(20);
            }
        }

        /// <summary>Closes the child's input and waits for it to say what is left and exit.</summary>
        public void Dispose()
        {
            _input.Dispose();
            _reader.Join();
            _process.WaitForExit();
        }

        private object Call(string method, params object[] args)
        {
            lock (_call)
            {
                if (_results.IsAddingCompleted) throw new InvalidOperationException("The product host has exited");
                _input.WriteLine(_json.Serialize(new Dictionary<string, object> { ["call"] = method, ["args"] = args }));
                if (!_results.TryTake(out Dictionary<string, object> answer, Timeout.Infinite))
                {
                    throw new InvalidOperationException("The product host exited during " + method);
                }
                if (answer.TryGetValue("error", out object error))
                {
                    throw new InvalidOperationException(error as string ?? "The product host failed " + method);
                }
                return answer["result"];
            }
        }

        private void ReadChild()
        {
            string line;
            while ((line = _process.StandardOutput.ReadLine()) != null)
            {
                var message = _json.DeserializeObject(line) as Dictionary<string, object>;
                if (message == null) continue;
                if (message.TryGetValue("sink", out object sink))
                {
                    CallSink(sink as string, ((object[])message["args"]).Select(a => a as string).ToArray());
                }
                else
                {
                    _results.Add(message);
                }
            }
            _results.CompleteAdding();
        }

        private void CallSink(string method, string[] args)
        {
            switch (method)
            {
                case "Chunk":
                    _sink.Chunk(args[0], args[1], args[2]);
                    break;
                case "Done":
                    _sink.Done(args[0], args[1]);
                    lock (_openStreams) _openStreams.Remove(args[1]);
                    break;
                case "Error":
                    _sink.Error(args[0], args[1], args[2]);
                    lock (_openStreams) _openStreams.Remove(args[1]);
                    break;
                case "Response":
                    _sink.Response(args[0]);
                    break;
                default:
                    Console.Error.WriteLine("TaskPaneHost: unknown sink call " + method);
                    break;
            }
        }

        private static string Quote(string arg)
        {
            return arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0 ? arg : "\"" + arg.Replace("\"", "\\\"") + "\"";
        }
    }
}
