using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace RallaLin.Tests
{
    /// <summary>
    /// An HttpListener on a free 127.0.0.1 port. Each request's path is recorded and the handler
    /// writes the response; an unhandled path gets 404.
    /// </summary>
    internal sealed class LocalHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Func<HttpListenerContext, bool> _handler;

        public BlockingCollection<string> Requests { get; } = new BlockingCollection<string>();
        public string BaseUrl { get; }

        public LocalHttpServer(Func<HttpListenerContext, bool> handler)
        {
            _handler = handler;
            BaseUrl = "http://127.0.0.1:" + FreePort() + "/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Writes the body with its length; a gate, when given, holds everything after the first
        /// 4096 bytes until it is set.
        /// </summary>
        public static void Send(HttpListenerContext context, byte[] body, ManualResetEventSlim gate = null)
        {
            context.Response.ContentLength64 = body.Length;
            int first = gate == null ? body.Length : Math.Min(4096, body.Length);
            context.Response.OutputStream.Write(body, 0, first);
            context.Response.OutputStream.Flush();
            gate?.Wait(TimeSpan.FromSeconds(20));
            context.Response.OutputStream.Write(body, first, body.Length - first);
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }

                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        Requests.Add(context.Request.Url.AbsolutePath);
                        if (!_handler(context)) context.Response.StatusCode = 404;
                        context.Response.Close();
                    }
                    catch (Exception)
                    {
                        // The client went away, as a stopped download does.
                    }
                });
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
