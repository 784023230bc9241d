/*
 * Tests the add-in's Connect: OnConnection gets a fake Application whose COMAddIns hands out a
 * fake product object. The tests take the pane the add-in opened from WebView2.OpenViews and post
 * page messages through its CoreWebView2. They then call OnDisconnection and compare what reached
 * the page, in order, with expected frames. The fakes keep the tests in one process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Torsavan.Product.Core.Bridge;
using Xunit;

namespace Torsavan.AiTaskPane.Tests
{
    public class BridgeProxyTests
    {
        [Fact]
        public void Pane_messages_reach_Flowcharts_Connect_and_answers_return_to_the_pane()
        {
            var product = new FakeFlowchartsConnect();
            var connect = new Connect();
            Array custom = new object[0];
            // Null stands for the add-in's own COMAddIn; ExtCmStartup in the host is likewise 1.
            connect.OnConnection(new FakeApplication(product), 1, null, ref custom);
            // The pane is ready only once its page exists and the product has had a push sink
            // registered, so the later assertions see a connected bridge.
            CoreWebView2 page = OpenPane(() => product.PushSink != null).CoreWebView2;
            Assert.NotNull(product.PushSink);

            page.PostFromPage("{\"type\":\"getSlide\",\"id\":\"r1\",\"payload\":{}}");
            page.PostFromPage("{\"type\":\"chat\",\"id\":\"s1\",\"payload\":{\"text\":\"hi\"}}");
            // A $cancel frame names the stream in its payload; the fake answers through the stored
            // stream sink, which yields the third, error frame for s1.
            page.PostFromPage("{\"type\":\"$cancel\",\"payload\":{\"id\":\"s1\"}}");
            connect.OnDisconnection(0, ref custom);

            // Per these expected frames, seq numbers stream s1's frames from 1, and the chunk text
            // "\"h\"" arrives as the JSON string "h".
            Assert.Equal(new[]
            {
                "{\"type\":\"getSlide:response\",\"id\":\"r1\",\"payload\":{}}",
                "{\"type\":\"chat:chunk\",\"id\":\"s1\",\"seq\":1,\"payload\":\"h\",\"error\":null}",
                "{\"type\":\"chat:chunk\",\"id\":\"s1\",\"seq\":2,\"payload\":\"i\",\"error\":null}",
                "{\"type\":\"chat:error\",\"id\":\"s1\",\"seq\":3,\"payload\":null,\"error\":\"cancelled\"}",
            }, page.PostedMessages);
            // The fake clears its push sink only for the same object it registered, so this also
            // checks that disconnection passes that sink back.
            Assert.Null(product.PushSink);
        }

        [Fact]
        public void With_no_product_add_in_loaded_the_pane_gets_an_error_frame()
        {
            var connect = new Connect();
            Array custom = new object[0];
            // With a null product, Item throws for every ProgId, as when no product add-in is
            // loaded.
            connect.OnConnection(new FakeApplication(null), 1, null, ref custom);
            WebView2 pane = OpenPane(() => true);

            pane.CoreWebView2.PostFromPage("{\"type\":\"getSlide\",\"id\":\"r2\"}");

            // The error frame keeps the request's id and adds ":response" to its type, with no
            // payload.
            Assert.Equal("{\"type\":\"getSlide:response\",\"id\":\"r2\",\"error\":\"No Torsavan product add-in loaded\"}",
                pane.CoreWebView2.PostedMessages.Single());
            connect.OnDisconnection(0, ref custom);
        }

        /// <summary>The pane the add-in opened, once its page is up and <paramref name="ready"/> holds.</summary>
        private static WebView2 OpenPane(Func<bool> ready)
        {
            // Last() takes the most recently created view still open, which here is the one
            // OnConnection just made.
            WebView2 pane = WebView2.OpenViews.Last();
            // Polls at most 500 times 10 ms, about five seconds, and returns the pane even if not
            // ready, so the assertions report the failure.
            for (int i = 0; i < 500 && (pane.CoreWebView2 == null || !ready()); i++) Thread.Sleep(10);
            return pane;
        }

        public sealed class FakeApplication
        {
            public FakeApplication(object product) { COMAddIns = new FakeCOMAddIns(product); }
            public FakeCOMAddIns COMAddIns { get; }
        }

        public sealed class FakeCOMAddIns
        {
            private readonly object _product;
            public FakeCOMAddIns(object product) { _product = product; }
            public FakeCOMAddIn Item(object index)
            {
                // Only the "Flowcharts.Connect" ProgId is answered.
                if (_product == null || !"Flowcharts.Connect".Equals(index)) throw new ArgumentException("not registered");
                return new FakeCOMAddIn { Object = _product };
            }
        }

        public sealed class FakeCOMAddIn
        {
            public object Object { get; set; }
        }

        /// <summary>Answers a request with an empty payload; streams the text of a chat back a letter a chunk.</summary>
        public sealed class FakeFlowchartsConnect
        {
            /// <summary>
            /// Public so a test can see when the add-in registers or clears its push sink.
            /// </summary>
            public IBridgeProxySink PushSink;
            private IBridgeProxySink _streamSink;
            private string _streamId;

            public bool IsBridgeStream(string type) => type == "chat";

            public void HandleBridgeRequest(string json, IBridgeProxySink sink)
            {
                var request = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json);
                sink.Response("{\"type\":\"" + request["type"] + ":response\",\"id\":\"" + request["id"] + "\",\"payload\":{}}");
            }

            public void HandleBridgeStream(string json, IBridgeProxySink sink)
            {
                _streamSink = sink;
                // Keeps the stream's id so only its cancellation is answered.
                _streamId = (string)((Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json))["id"];
                // Sends two chunks and no Done, so the stream stays open until cancelled.
                sink.Chunk("chat", _streamId, "\"h\"");
                sink.Chunk("chat", _streamId, "\"i\"");
            }

            public void CancelBridgeStream(string streamId)
            {
                if (streamId == _streamId) _streamSink.Error("chat", streamId, "cancelled");
            }

            public void RegisterBridgePushSink(IBridgeProxySink sink) => PushSink = sink;

            public void ClearBridgePushSink(IBridgeProxySink sink)
            {
                // Compared by reference: only the very sink that was registered clears it.
                if (ReferenceEquals(sink, PushSink)) PushSink = null;
            }
        }
    }
}
