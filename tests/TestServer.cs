using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using GALRIVIO.JsonWebService;
using Xunit;

namespace JsonWebService.Tests
{
    /// <summary>
    /// A processor written in the test, and an AdminServer on a 127.0.0.1 port of its own.
    /// </summary>
    public class TestServer : IProcessRequest, IDisposable
    {
        public Func<MyHttpRequest, bool> Handle = request => false;
        public int Port;
        public AdminServer Server;

        public bool Process(MyHttpRequest request)
        {
            return Handle(request);
        }

        public TestServer(Func<MyHttpRequest, bool> handle = null)
        {
            if (handle != null) Handle = handle;
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Server = new AdminServer(Port, this);
            for (int i = 0; i < 100; i++) // wait until it listens, then until it has taken that connection off its backlog of 0
            {
                try { Connect().Close(); Thread.Sleep(20); return; }
                catch (SocketException) { Thread.Sleep(20); }
            }
        }

        public void Dispose()
        {
            Server.Dispose();
        }

        public TcpClient Connect()
        {
            return new TcpClient("127.0.0.1", Port);
        }

        /// <summary>
        /// Send a raw request on the connection and read the reply with the library's HttpReceiver.
        /// </summary>
        public static HttpReceiver Send(TcpClient client, string request)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(request);
            client.GetStream().Write(bytes, 0, bytes.Length);
            return new HttpReceiver(client);
        }

        /// <summary>
        /// True when the other side closes the connection within five seconds.
        /// </summary>
        public static bool ClosedByServer(TcpClient client)
        {
            client.Client.ReceiveTimeout = 5000;
            try { return client.Client.Receive(new byte[1]) == 0; }
            catch (SocketException) { return false; }
        }
    }
}
