/*
 * A loopback HTTP listener that stands in for webhook and ntfy destinations. Each request is
 * recorded as its path, Title header and body separated by spaces, and answered with whatever
 * Status holds at that moment.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Tests.Driver
{
    /// <summary>Webhook and ntfy destinations on loopback: records each request, answers with a set status.</summary>
    internal sealed class Receiver
    {
        public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
        public readonly string Url;
        public int Status = 200;

        public Receiver()
        {
            // Binding to port 0 lets the OS pick a free port; the probe is stopped so HttpListener
            // can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(Url);
            listener.Start();
            listener.BeginGetContext(Received, listener);
        }

        private void Received(System.IAsyncResult result)
        {
            var listener = (HttpListener)result.AsyncState;
            var context = listener.EndGetContext(result);
            // The next accept starts before this request is handled, so requests that arrive
            // meanwhile are still taken.
            listener.BeginGetContext(Received, listener);
            using (var reader = new StreamReader(context.Request.InputStream))
            {
                Requests.Enqueue(context.Request.Url.AbsolutePath + " " + context.Request.Headers["Title"] + " " + reader.ReadToEnd());
            }
            context.Response.StatusCode = Status;
            context.Response.Close();
        }
    }
}
