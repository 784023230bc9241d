using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using Torsavan.Product.Core.Bridge;
using Microsoft.Web.WebView2.WinForms;
using Serilog;

namespace Torsavan.AiTaskPane
{
    /// <summary>
    /// Host-side proxy bridge between the Torsavan WebView2 pane (which always posts <c>{type,id,...}</c>)
    /// and the product add-in's Connect object that is currently loaded.
    ///
    /// Each pane message is dispatched to the Connect object, found by late binding through Office's
    /// COMAddIns collection, and the response is forwarded back to the pane. Streams and push events
    /// arrive through <see cref="IBridgeProxySink"/>.
    ///
    /// <see cref="RegisterAsPushSink"/> is called once the WebView2 is ready, so push events have
    /// somewhere to land.
    /// </summary>
    internal sealed class BridgeProxy : IBridgeProxySink
    {
        /// <summary>
        /// Connect-class ProgIds tried in order against Office's COMAddIns collection.
        /// </summary>
        private static readonly string[] s_productConnectProgIds = new[]
        {
            "Flowcharts.Connect",
        };

        private readonly WebView2 _webView;
        private readonly Func<object> _resolveAppCOMAddIns;

        // One serializer per thread, reused for every bridge message.
        [ThreadStatic] private static JavaScriptSerializer t_json;
        /// <summary>
        /// JavaScriptSerializer is not shared across threads here; each thread lazily gets its own
        /// with the length limit lifted so large bridge payloads deserialize.
        /// </summary>
        private static JavaScriptSerializer JsonParser => t_json ?? (t_json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue });

        // Per-streamId follow-on sequence counter for host->JS chunk/done/error frames.
        private readonly ConcurrentDictionary<string, int> _streamSeq = new ConcurrentDictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Constructs the proxy and wires it to the WebView2's <c>WebMessageReceived</c> event.
        /// </summary>
        /// <param name="webView">The live WebView2 control. The proxy attaches to <c>WebMessageReceived</c>
        /// for the WebView2's lifetime.</param>
        /// <param name="resolveAppCOMAddIns">Returns the host application's COMAddIns collection.</param>
        public BridgeProxy(WebView2 webView, Func<object> resolveAppCOMAddIns)
        {
            _webView = webView ?? throw new ArgumentNullException(nameof(webView));
            _resolveAppCOMAddIns = resolveAppCOMAddIns ?? throw new ArgumentNullException(nameof(resolveAppCOMAddIns));

            _webView.WebMessageReceived += OnMessage;
            Log.Information("[BridgeProxy] attached to WebView2 — proxying to {Count} known product(s)", s_productConnectProgIds.Length);
        }

        private void OnMessage(object sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs args)
        {
            string type = "";
            string id = "";
            string raw = "";

            try
            {
                raw = args.WebMessageAsJson;
                var dict = JsonParser.DeserializeObject(raw) as Dictionary<string, object>;
                // A missing or non-string type becomes empty, which is rejected below; an id that
                // is not a string becomes empty and is still forwarded.
                type = (dict != null && dict.TryGetValue("type", out var t) ? t as string : null) ?? string.Empty;
                id = (dict != null && dict.TryGetValue("id", out var i) ? i as string : null) ?? string.Empty;

                // Cancel is handled before the empty-type check and never gets a response frame; a
                // missing stream id or absent Connect is silently dropped.
                if (type == "$cancel")
                {
                    string cancelStreamId = string.Empty;
                    if (dict != null && dict.TryGetValue("payload", out var pl) && pl is Dictionary<string, object> plObj)
                    {
                        if (plObj.TryGetValue("id", out var pid) && pid is string pidStr)
                        {
                            cancelStreamId = pidStr;
                        }
                    }

                    if (!string.IsNullOrEmpty(cancelStreamId))
                    {
                        // The Connect is resolved again for each message, so the proxy follows
                        // whichever product add-in is loaded at that moment.
                        object cancelCarrier = ResolveProductConnect(out _);
                        if (cancelCarrier != null)
                        {
                            try
                            {
                                InvokeMethod(cancelCarrier, "CancelBridgeStream", new object[] { cancelStreamId });
                            }
                            catch (Exception ex)
                            {
                                Log.Warning(ex, "[BridgeProxy] $cancel forward failed for streamId={Id}", cancelStreamId);
                            }
                        }
                    }
                    return;
                }

                if (string.IsNullOrEmpty(type))
                {
                    Log.Warning("[BridgeProxy] message with empty/missing 'type' — ignored");
                    return;
                }

                object connect = ResolveProductConnect(out string productName);
                if (connect == null)
                {
                    Log.Warning("[BridgeProxy] '{Type}' id={Id} — no product Connect resolvable via COMAddIns", type, id);
                    PostErrorResponse(type, id, "No Torsavan product add-in loaded");
                    return;
                }

                bool isStream;
                try
                {
                    // The cast throws if the Connect returns something other than a bool, which
                    // lands in the catch and answers with an error response.
                    isStream = (bool)InvokeMethod(connect, "IsBridgeStream", new object[] { type });
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[BridgeProxy] IsBridgeStream probe failed for '{Type}' on {Product}", type, productName);
                    PostErrorResponse(type, id, "Bridge probe failed: " + ex.Message);
                    return;
                }

                if (isStream)
                {
                    // Streaming messages: pass the raw JSON through unchanged. Chunk/done/error frames come
                    // back through the IBridgeProxySink interface below.
                    try
                    {
                        // The sink is passed so the Connect can send chunk, done and error frames
                        // back asynchronously.
                        InvokeMethod(connect, "HandleBridgeStream", new object[] { raw, (IBridgeProxySink)this });
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "[BridgeProxy] HandleBridgeStream threw for '{Type}' id={Id}", type, id);
                        ((IBridgeProxySink)this).Error(type, id, ex.Message);
                    }
                    return;
                }

                try
                {
                    InvokeMethod(connect, "HandleBridgeRequest", new object[] { raw, (IBridgeProxySink)this });
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[BridgeProxy] HandleBridgeRequest threw for '{Type}' id={Id}", type, id);
                    // Non-stream failures use the type:response envelope, matching what the pane
                    // expects for a request.
                    PostErrorResponse(type, id, ex.Message);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[BridgeProxy] OnMessage outer catch for '{Type}' id={Id} rawChars={RawChars}", type, id, raw?.Length ?? 0);
                // Best-effort error response — pane may still be alive even if our handling threw.
                PostErrorResponse(type, id, "Bridge proxy outer failure: " + ex.Message);
            }
        }

        /// <summary>
        /// Tells the current product Connect class to forward push events to this proxy.
        /// </summary>
        public void RegisterAsPushSink()
        {
            object connect;
            string productName;
            connect = ResolveProductConnect(out productName);

            if (connect == null)
            {
                Log.Warning("[BridgeProxy] RegisterAsPushSink — no product Connect resolvable; pushes won't arrive");
                return;
            }

            try
            {
                // The proxy itself is handed over as the sink, so later pushes reach
                // IBridgeProxySink.Response.
                InvokeMethod(connect, "RegisterBridgePushSink", new object[] { this });
                Log.Information("[BridgeProxy] Registered as push sink with {Product}", productName);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[BridgeProxy] RegisterBridgePushSink call failed");
            }
        }

        /// <summary>
        /// Reverse of <see cref="RegisterAsPushSink"/> — asks the product Connect to stop forwarding
        /// push events to this proxy.
        /// </summary>
        public void UnregisterAsPushSink()
        {
            try
            {
                object connect;
                string productName;
                connect = ResolveProductConnect(out productName);
                if (connect != null)
                {
                    // The same instance that registered is passed, so the Connect can match which
                    // sink to remove.
                    InvokeMethod(connect, "ClearBridgePushSink", new object[] { this });
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[BridgeProxy] ClearBridgePushSink call failed (non-fatal)");
            }
        }

        private static object InvokeMethod(object target, string methodName, params object[] args)
        {
            // Late binding through InvokeMember works on COM objects as well as managed ones, so
            // no interop type for the Connect is needed.
            return target.GetType().InvokeMember(methodName,
                System.Reflection.BindingFlags.InvokeMethod,
                null,
                target,
                args);
        }

        /// <summary>
        /// Late-binds to the loaded product Connect object: calls <c>COMAddIns.Item(ProgId)</c> for each
        /// known ProgId and reads the add-in's <c>Object</c> property. The first non-null object wins.
        /// </summary>
        /// <param name="productName">The ProgId string of the resolved Connect, or empty if none.</param>
        /// <returns>The Connect object, or <c>null</c> if none of the known product ProgIds are loaded.</returns>
        private object ResolveProductConnect(out string productName)
        {
            productName = string.Empty;
            object comAddIns;
            try
            {
                comAddIns = _resolveAppCOMAddIns();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[BridgeProxy] COMAddIns lookup threw");
                return null;
            }

            if (comAddIns == null)
            {
                return null;
            }

            foreach (var progId in s_productConnectProgIds)
            {
                object addinInst = null;
                try
                {
                    addinInst = InvokeMethod(comAddIns, "Item", new object[] { progId });
                }
                catch (Exception ex)
                {
                    // Item throws if the ProgId isn't registered with any add-in.
                    Log.Debug(ex, "[BridgeProxy] COMAddIns.Item('{ProgId}') threw — product not registered", progId);
                    continue;
                }

                // Each Item result and its Object are probed separately so one broken entry does
                // not hide a later ProgId.
                if (addinInst != null)
                {
                    object connect = null;
                    try
                    {
                        connect = addinInst.GetType().InvokeMember("Object",
                            System.Reflection.BindingFlags.GetProperty,
                            null,
                            addinInst,
                            null);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "[BridgeProxy] '{ProgId}'.Object threw — product Connect class may not expose IDispatch", progId);
                        continue;
                    }

                    if (connect != null)
                    {
                        productName = progId;
                        return connect;
                    }
                    else
                    {
                        Log.Warning("[BridgeProxy] '{ProgId}'.Object is null — product's OnConnection did not set AddInInst.Object = this", progId);
                    }
                }
            }

            return null;
        }

        // ─── IBridgeProxySink implementation — proxy → React (push path) ──────────────

        void IBridgeProxySink.Chunk(string type, string requestId, string chunkJson)
        {
            // The first frame for an id gets 1, then 2, 3 and so on; e.g. two chunks then done are
            // numbered 1, 2, 3.
            int seq = _streamSeq.AddOrUpdate(requestId, 1, (_, n) => n + 1);
            PostStreamFrame(type, requestId, seq, "chunk", payloadJson: chunkJson, error: null);
        }

        void IBridgeProxySink.Done(string type, string requestId)
        {
            int seq = _streamSeq.AddOrUpdate(requestId, 1, (_, n) => n + 1);
            PostStreamFrame(type, requestId, seq, "done", payloadJson: null, error: null);
            // Removing after the terminal frame lets a reused id restart at 1.
            _streamSeq.TryRemove(requestId, out _);
        }

        void IBridgeProxySink.Error(string type, string requestId, string errorMessage)
        {
            int seq = _streamSeq.AddOrUpdate(requestId, 1, (_, n) => n + 1);
            PostStreamFrame(type, requestId, seq, "error", payloadJson: null, error: errorMessage);
            _streamSeq.TryRemove(requestId, out _);
        }

        void IBridgeProxySink.Response(string responseJson)
        {
            // Push events and non-streaming responses already wrapped by the product Connect — re-post verbatim.
            if (string.IsNullOrEmpty(responseJson))
            {
                return;
            }
            // Slide-change pushes are dropped while another window holds the foreground; otherwise they
            // carry the pane's foreground verdict. Every other message posts verbatim.
            var slide = TryParseSlideChangedPush(responseJson);
            if (slide != null)
            {
                bool? fg = TryGetPaneForeground();
                // Only a definite false drops the push; an unknown verdict (null) still posts and
                // is stamped false.
                if (fg == false)
                {
                    return;
                }
                // If the payload is not an object or stamping fails, the original text posts
                // unchanged.
                responseJson = StampPaneForegroundVerdict(slide, fg.GetValueOrDefault()) ?? responseJson;
            }
            PostRawToWebView(responseJson);
        }

        // ── Slide-change coalescing inputs ────────────────────────────────────────────

        /// <summary>Cheap envelope probe: returns the parsed dictionary only for a
        /// <c>{"type":"slideChanged",...}</c> push; null for everything else.</summary>
        private static Dictionary<string, object> TryParseSlideChangedPush(string json)
        {
            // The substring test skips parsing for messages that cannot be slide-change pushes; a
            // false hit is caught by the exact type check below.
            if (json.IndexOf("slideChanged", StringComparison.Ordinal) < 0)
            {
                return null;
            }

            try
            {
                var dict = JsonParser.DeserializeObject(json) as Dictionary<string, object>;
                return dict != null
                    && dict.TryGetValue("type", out var type)
                    && string.Equals(type as string, "slideChanged", StringComparison.Ordinal)
                    ? dict
                    : null;
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[BridgeProxy] slideChanged envelope parse failed — forwarding as-is");
                return null;
            }
        }

        private static string StampPaneForegroundVerdict(Dictionary<string, object> envelope, bool paneIsForeground)
        {
            try
            {
                if (envelope.TryGetValue("payload", out var p)
                    && p is Dictionary<string, object> payload)
                {
                    // This mutates the parsed dictionary, which is then reserialized in place of
                    // the original text.
                    payload["paneIsForeground"] = paneIsForeground;
                    return JsonParser.Serialize(envelope);
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[BridgeProxy] paneIsForeground stamp failed — forwarding unstamped");
            }

            return null;
        }

        /// <summary>Whether the foreground window shares the pane's root owner. Null when the pane
        /// has no window yet or either root cannot be read.</summary>
        private bool? TryGetPaneForeground()
        {
            try
            {
                var webView = _webView;
                if (webView == null || !webView.IsHandleCreated)
                {
                    return null;
                }

                // GA_ROOTOWNER follows both parents and owners, so a pane hosted inside an Office
                // window compares against that Office window's root.
                IntPtr paneRoot = NativeMethods.GetAncestor(webView.Handle, 3 /* GA_ROOTOWNER */);
                IntPtr foreground = NativeMethods.GetForegroundWindow();
                IntPtr foregroundRoot = foreground == IntPtr.Zero
                    ? IntPtr.Zero
                    : NativeMethods.GetAncestor(foreground, 3);

                if (paneRoot == IntPtr.Zero || foregroundRoot == IntPtr.Zero)
                {
                    return null;
                }

                return paneRoot == foregroundRoot;
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[BridgeProxy] pane-foreground read failed — verdict unknown");
                return null;
            }
        }

        // ─── Marshal-back helpers ─────────────────────────────────────────────────────

        private void PostRawToWebView(string json)
        {
            try
            {
                // PostWebMessageAsJson must run on the WebView2's owning UI thread. Off that thread,
                // BeginInvoke marshals; on it, the post runs directly.
                if (_webView.InvokeRequired)
                {
                    // BeginInvoke does not wait, so posts from other threads arrive in queue order
                    // and failures inside SafePost are only logged.
                    _webView.BeginInvoke(new Action(() => SafePost(json)));
                }
                else
                {
                    SafePost(json);
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[BridgeProxy] PostRawToWebView marshal failed");
            }
        }

        private void SafePost(string json)
        {
            try
            {
                // A CoreWebView2 that is not initialized yet, or already gone, drops the message.
                _webView.CoreWebView2?.PostWebMessageAsJson(json);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[BridgeProxy] PostWebMessageAsJson failed");
            }
        }

        private void PostStreamFrame(string type, string requestId, int seq, string suffix, string payloadJson, string error)
        {
            // Build the envelope by hand to avoid re-serializing the chunk JSON through JavaScriptSerializer.
            // payloadJson is either null (done/error) or a JSON fragment from the host (chunk).
            string payload = payloadJson != null ? payloadJson : "null";
            // Serializing the string produces a quoted, escaped JSON literal, so it can be spliced
            // directly into the envelope.
            string errVal = error != null ? JsonEscapeString(error) : "null";
            string envelope = "{"
                + "\"type\":" + JsonEscapeString(type + ":" + suffix) + ","
                + "\"id\":" + JsonEscapeString(requestId) + ","
                + "\"seq\":" + seq.ToString() + ","
                + "\"payload\":" + payload + ","
                + "\"error\":" + errVal
                + "}";

            PostRawToWebView(envelope);
        }

        private void PostErrorResponse(string type, string id, string message)
        {
            // Error responses carry no seq or payload fields, unlike stream frames.
            string envelope = "{"
                + "\"type\":" + JsonEscapeString(type + ":response") + ","
                + "\"id\":" + JsonEscapeString(id) + ","
                + "\"error\":" + JsonEscapeString(message)
                + "}";
            PostRawToWebView(envelope);
        }

        private static string JsonEscapeString(string s)
        {
            // Use the framework's serializer for one-off strings — handles unicode, control chars, etc.
            return JsonParser.Serialize(s ?? string.Empty);
        }
    }
}
