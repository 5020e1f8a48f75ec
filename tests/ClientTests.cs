/*
 * Exercises the client side of the library against a TestServer or a bare TcpListener: JSON
 * serialization, a WebApi subclass, MyHttpClient reusing one connection, its behaviour on a closed
 * or truncated reply, and BufferHttp line splitting. Most tests route requests through Echo, and
 * each wait on a client call races a five-second delay, so a hang fails instead of blocking.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GALRIVIO.JsonWebService;
using Xunit;

namespace JsonWebService.Tests
{
    public class ClientTests
    {
        public class Point
        {
            public int X;
            public string Name;
        }

        /// <summary>
        /// The small subclass a caller writes to reach its service.
        /// </summary>
        public class EchoApi : WebApi
        {
            public EchoApi(int port)
            {
                ServerAddress = "http://127.0.0.1:" + port + "/";
            }

            public string Get(string uri) { return ExecHttpGet(uri); }
            public string Post(string uri, string data) { return ExecHttpPost(uri, data); }
        }

        /// <summary>
        /// Declines every path but api/echo so the server falls back to its static folders;
        /// otherwise replies with method, name and body separated by spaces, so an empty name or
        /// body leaves a doubled or trailing space.
        /// </summary>
        private static bool Echo(MyHttpRequest request)
        {
            if (request.UriC != "api/echo") return false;
            request.Write(request.Command + " " + request.GetParam("name") + " " + request.Contents);
            return true;
        }

        [Fact]
        public void JsonRoundTrip()
        {
            string text = JSON.Serialize(new Point { X = 3, Name = "Ann \"B\"" });
            // Quotes inside Name must be backslash-escaped in the output and come back unchanged
            // from Deserialize.
            Assert.Equal("{\"X\":3,\"Name\":\"Ann \\\"B\\\"\"}", text);
            Point back = JSON.Deserialize<Point>(text);
            Assert.Equal(3, back.X);
            Assert.Equal("Ann \"B\"", back.Name);
        }

        [Fact]
        public void WebApiGetsAndPosts()
        {
            using TestServer ts = new TestServer(Echo);
            EchoApi api = new EchoApi(ts.Port);
            Assert.Equal("GET Ann ", api.Get("api/echo?name=Ann"));
            // The posted body is not read as query parameters, so name is empty and the reply has
            // two spaces after POST.
            Assert.Equal("POST  a=1&b=2", api.Post("api/echo", "a=1&b=2"));
        }

        [Fact]
        public async Task MyHttpClientKeepsOneConnectionForGetsAndPosts()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            string note = new string('n', 70000); // larger than the 60 KiB buffer
            File.WriteAllText(Path.Combine(folder, "note.txt"), note);
            HashSet<string> connections = new HashSet<string>();
            using TestServer ts = new TestServer(request =>
            {
                // Remote endpoint plus version identifies the client socket, so a single entry at
                // the end shows all three requests used one HTTP/1.1 connection.
                connections.Add(request.Client.Client.RemoteEndPoint + " " + request.VersionC);
                return Echo(request);
            });
            ts.Server.AddPath(folder);

            MyHttpClient client = new MyHttpClient("127.0.0.1", ts.Port);
            Assert.Equal("GET Ann ", client.GetResponse("/api/echo?name=Ann"));
            Task<string> file = Task.Run(() => client.GetResponse("/note.txt"));
            // Assert.Same checks that the file task, not the delay, finished first, so a client
            // stuck on a reply spanning several buffer fills fails here.
            Assert.Same(file, await Task.WhenAny(file, Task.Delay(5000)));
            Assert.Equal(note, await file);
            client.Methode = "POST";
            client.Content = "{\"x\":1}";
            Assert.Equal("POST  {\"x\":1}", client.GetResponse("/api/echo"));
            Assert.EndsWith(" HTTP/1.1", Assert.Single(connections));
            Directory.Delete(folder, true);
        }

        [Fact]
        public async Task GetResponseReturnsWhenTheServerHasClosed()
        {
            using TestServer ts = new TestServer(Echo);
            MyHttpClient client = new MyHttpClient("127.0.0.1", ts.Port) { KeepAlive = false };
            Assert.Equal("GET Ann ", client.GetResponse("/api/echo?name=Ann"));
            Task<string> again = Task.Run(() => client.GetResponse("/api/echo?name=Ann"));
            Assert.Same(again, await Task.WhenAny(again, Task.Delay(5000)));
            // With KeepAlive false the server ends the connection after the first reply; the
            // second call is expected to return null rather than block.
            Assert.Null(await again);
        }

        [Fact]
        public async Task GetResponseReadsAReplyThatComesInPiecesAndEndsEarly()
        {
            TcpListener fake = new TcpListener(IPAddress.Loopback, 0);
            fake.Start();
            MyHttpClient client = new MyHttpClient("127.0.0.1", ((IPEndPoint)fake.LocalEndpoint).Port);
            Task<string> reply = Task.Run(() => client.GetResponse("/"));
            using (TcpClient server = fake.AcceptTcpClient())
            {
                server.GetStream().Read(new byte[1000]);
                server.GetStream().Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\n"));
                // The pause lets the status line arrive alone, so the client must keep reading
                // until the headers are complete.
                Thread.Sleep(100);
                // Content-Length promises 10 bytes but only 3 are sent before the socket closes;
                // the client is expected to return those 3.
                server.GetStream().Write(Encoding.ASCII.GetBytes("Content-Length: 10\r\n\r\nabc"));
            }
            fake.Stop();
            Assert.Same(reply, await Task.WhenAny(reply, Task.Delay(5000)));
            Assert.Equal("abc", await reply);
        }

        [Theory]
        [InlineData("\r\n")]
        [InlineData("\n")]
        public void ReadLineEndsAtCrLfOrBareLf(string eol)
        {
            BufferHttp buff = new BufferHttp();
            byte[] text = Encoding.UTF8.GetBytes("GET / HTTP/1.1" + eol + "A: 1" + eol + eol + "body");
            text.CopyTo(buff.Buffer, 0);
            buff.Length = text.Length;
            Assert.Equal("GET / HTTP/1.1", buff.ReadLine());
            Assert.Equal("A: 1", buff.ReadLine());
            // The blank separator line comes back as an empty string and the unterminated last
            // line is still returned; then Head equals Length and ReadLine gives null.
            Assert.Equal("", buff.ReadLine());
            Assert.Equal("body", buff.ReadLine());
            Assert.Equal(buff.Length, buff.Head);
            Assert.Null(buff.ReadLine());
        }
    }
}
