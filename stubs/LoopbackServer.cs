// What the two stand-ins share: a TCP server on 127.0.0.1 that serves each connection on its own task.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Stubs
{
    public abstract class LoopbackServer : IDisposable
    {
        private readonly TcpListener _listener;

        /// <param name="port">0 takes a free port.</param>
        protected LoopbackServer(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            _ = acceptAsync();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Dispose() => _listener.Stop();

        /// <summary>
        /// Answers the requests of one connection until the client closes it.
        /// </summary>
        protected abstract Task serveAsync(NetworkStream stream);

        private async Task acceptAsync()
        {
            while (true)
                _ = serveClientAsync(await _listener.AcceptTcpClientAsync());
        }

        private async Task serveClientAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    await serveAsync(client.GetStream());
                }
                catch (IOException) { }
            }
        }
    }
}
