/*
 * Runs IIxravoCloudSession from the test container against an HttpListener on a free loopback
 * port. A background thread answers each path with a fixed reply and records the last request
 * body. Await turns each callback-style call into a blocking one so a test can assert on both the
 * result and the exception. One test covers every result kind on success; the other covers how
 * each kind reports a 500 reply, a body that will not parse and a refused connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Common;
using Common.Interfaces;
using Xunit;

namespace Tests.Common
{
    public class CloudSessionTests : IDisposable
    {
        public class Item { public string Name { get; set; } public int Size { get; set; } }

        private readonly HttpListener listener = new HttpListener();
        private readonly string url;
        /// <summary>
        /// Written by the server thread and read by the test after its callback has fired.
        /// </summary>
        private string lastBody;

        public CloudSessionTests()
        {
            // Port 0 lets the system pick a free port; the probe is stopped so the HttpListener
            // can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        // Answers each path with a fixed kind of reply and records the request body.
        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContext throws once Dispose closes the listener, which ends the loop and the
                // thread.
                try { ctx = listener.GetContext(); } catch { return; }
                // Read before the reply is built, so /string echoes the body of this same request.
                lastBody = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                var path = ctx.Request.Url.AbsolutePath;
                string reply = path == "/json" ? "[{\"Name\":\"fw\",\"Size\":42}]"
                    : path == "/number" ? "1234"
                    : path == "/bytes" ? BinaryHelper.Base64URLEncode(new byte[] { 1, 2, 250 })
                    : path == "/string" ? "echo:" + lastBody
                    : path == "/notjson" ? "<html>" : null;
                // Any other path, such as /fail, gets status 500 with the body failure.
                if (reply == null) ctx.Response.StatusCode = 500;
                var bytes = Encoding.UTF8.GetBytes(reply ?? "failure");
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        public void Dispose() { listener.Close(); }

        private static T Await<T>(Action<Action<T, Exception>> call, out Exception error)
        {
            var done = new ManualResetEventSlim();
            T result = default(T);
            Exception ex = null;
            call((r, e) => { result = r; ex = e; done.Set(); });
            // Fails the test if the callback is not called within 20 seconds.
            Assert.True(done.Wait(20000));
            error = ex;
            return result;
        }

        [Fact]
        public void SessionPostsAndReadsEachKindOfResult()
        {
            var session = TestContainer.DI.One<IIxravoCloudSession>();
            Exception error;

            var items = Await<List<Item>>(cb => session.JSON(url + "json", "query", cb), out error);
            Assert.Null(error);
            Assert.Equal("fw", items[0].Name);
            Assert.Equal(42, items[0].Size);
            // Shows that the second argument goes out as the request body.
            Assert.Equal("query", lastBody);

            Assert.Equal("echo:hello", Await<string>(cb => session.StringResult(url + "string", "hello", cb), out error));
            Assert.Equal(1234L, Await<long>(cb => session.NumberResult(url + "number", "", cb), out error));
            Assert.Equal(new byte[] { 1, 2, 250 }, Await<byte[]>(cb => session.Bytes(url + "bytes", "", cb), out error));
            Assert.Null(error);
        }

        [Fact]
        public void FailingRequestsReachTheCallbackAsErrors()
        {
            var session = TestContainer.DI.One<IIxravoCloudSession>();
            Exception error;

            Assert.Equal("", Await<string>(cb => session.StringResult(url + "fail", "x", cb), out error));
            Assert.IsType<WebException>(error);

            // SendOnly's callback takes just an exception, so that exception is passed as both
            // result and error.
            Await<Exception>(cb => session.SendOnly(url + "fail", "x", e => cb(e, e)), out error);
            Assert.NotNull(error);

            Assert.Null(Await<List<Item>>(cb => session.JSON(url + "notjson", "x", cb), out error));
            Assert.NotNull(error);
            // The /notjson reply is not Base64, so Bytes reports a FormatException and a null
            // array.
            Assert.Null(Await<byte[]>(cb => session.Bytes(url + "notjson", "x", cb), out error));
            Assert.IsType<FormatException>(error);

            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            var refused = "http://127.0.0.1:" + ((IPEndPoint)closed.LocalEndpoint).Port + "/";
            // The probe is stopped, so nothing listens on that port and the connection is refused.
            closed.Stop();
            Assert.Equal(0L, Await<long>(cb => session.NumberResult(refused + "number", "", cb), out error));
            Assert.IsType<WebException>(error);
        }
    }
}
