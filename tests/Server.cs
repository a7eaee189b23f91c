using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace FenbeRo
{
    class Server : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly string Address;
        public byte[] Body;
        public bool IgnoreRanges;
        public int Delay, Requests;
        public long Sent;

        public Server(byte[] body)
        {
            Body = body;
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            Address = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Address); listener.Start();
            new Thread(() => { try { while (true) { var context = listener.GetContext(); new Thread(() => Serve(context)).Start(); } } catch { } }) { IsBackground = true }.Start();
        }

        void Serve(HttpListenerContext context)
        {
            try
            {
                Interlocked.Increment(ref Requests);
                var response = context.Response;
                if (context.Request.Url.AbsolutePath.StartsWith("/missing")) { response.StatusCode = 404; response.Close(); return; }
                long start = 0, end = Body.Length - 1;
                string range = context.Request.Headers["Range"];
                if (range != null && !IgnoreRanges)
                {
                    var bounds = range.Substring(6).Split('-');
                    start = long.Parse(bounds[0]); if (bounds[1] != "") end = long.Parse(bounds[1]);
                    response.StatusCode = 206; response.AddHeader("Content-Range", "bytes " + start + "-" + end + "/" + Body.Length);
                }
                response.ContentLength64 = end - start + 1;
                for (long at = start; at <= end; at += 16384)
                {
                    int count = (int)Math.Min(16384, end - at + 1);
                    response.OutputStream.Write(Body, (int)at, count); Interlocked.Add(ref Sent, count);
                    if (Delay > 0) Thread.Sleep(Delay);
                }
                response.Close();
            }
            catch { }
        }

        public void Dispose() { listener.Close(); }
    }
}
