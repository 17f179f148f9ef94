/*
 * Serves HTTP on a loopback port picked at construction and passes each request, with its body
 * read as text, to a function the test supplies that returns status and body. The constructor
 * starts the listener and a background loop, and Dispose closes the listener.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Tests
{
    /// <summary>
    /// An HttpListener on 127.0.0.1 whose answers the test gives; counts the requests it gets.
    /// </summary>
    public sealed class TestHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Func<HttpListenerRequest, string, (int Status, string Body)> _answer;

        public TestHttpServer(Func<HttpListenerRequest, string, (int Status, string Body)> answer)
        {
            _answer = answer;
            // FreePort binds port 0 so the OS assigns a port, then releases it for HttpListener to
            // take.
            Url = $"http://127.0.0.1:{FreePort()}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // The loop runs in the background, so the constructor returns as soon as listening has
            // begun.
            Task.Run(Loop);
        }

        public string Url { get; }
        public int Requests { get; private set; }

        public static int FreePort()
        {
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            var port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }

        private async Task Loop()
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                Requests++;
                var body = new System.IO.StreamReader(context.Request.InputStream).ReadToEnd();
                var (status, answer) = _answer(context.Request, body);
                context.Response.StatusCode = status;
                context.Response.AddHeader("X-Test", "yes");
                // A null body from the answer function is sent as an empty response.
                var bytes = Encoding.UTF8.GetBytes(answer ?? string.Empty);
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                // Closing the response sends it to the client before the loop waits for the next
                // request.
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
