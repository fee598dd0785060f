/*
 * Stands in for the gateway's HTTP interface. An HttpListener on a free loopback port answers
 * /get_livedata_info with the current Response text and any other path with an empty JSON object,
 * after an optional delay, counting each request. Tests change Response and DelayMilliseconds
 * while it runs, and each request reads them as it arrives.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BriviLia.Tests
{
    /// <summary>
    /// Serves a live-data response on 127.0.0.1 as the gateway would.
    /// </summary>
    internal sealed class TestGateway : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private int _requestCount;

        public TestGateway(string response)
        {
            Response = response;
            Address = "127.0.0.1:" + FreePort();
            _listener.Prefixes.Add("http://" + Address + "/");
            _listener.Start();
            _listener.BeginGetContext(OnRequest, null);
        }

        public string Address { get; }

        public string Response { get; set; }

        public int DelayMilliseconds { get; set; }

        public int RequestCount => Volatile.Read(ref _requestCount);

        /// <summary>
        /// Port 0 lets the system choose a free port, which is released again before returning so
        /// the caller can bind it.
        /// </summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(result);
                // The next accept is posted before this request is handled, so a delayed reply
                // does not block later requests; once the listener is closed, EndGetContext throws
                // and the chain stops.
                _listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception)
            {
                return;
            }

            // Callbacks run on pool threads, hence the interlocked increment here and the volatile
            // read in RequestCount.
            Interlocked.Increment(ref _requestCount);
            Thread.Sleep(DelayMilliseconds);
            byte[] body = Encoding.UTF8.GetBytes(context.Request.Url.AbsolutePath == "/get_livedata_info" ? Response : "{}");
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
