/*
 * Drives AdminServer through TestServer with HttpClient and raw sockets, checking what a processor
 * sees of the request, how its reply and status reach the client, how AddPath folders serve files
 * and byte ranges, when the server closes a connection, and that Dispose releases the port.
 * Processor lambdas store what they saw in a captured variable, compared after each synchronous
 * Send.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GALRIVIO.JsonWebService;
using Xunit;

namespace JsonWebService.Tests
{
    public class ServerTests
    {
        [Fact]
        public async Task ProcessorSeesTheRequestAndItsReplyReachesTheClient()
        {
            string seen = null;
            using TestServer ts = new TestServer(request =>
            {
                if (request.UriC == "gone")
                {
                    // Write with a status first sends that status line with the given body; the
                    // last request below expects 404 and the text "gone".
                    request.Write("404 Not Found", "gone");
                    return true;
                }
                seen = string.Join("|", request.Command, request.UriC, request.GetParam("first name"), request.GetHeader("X-Test"), request.Contents);
                request.RContentType = "application/json";
                request.AddRHeader("X-Reply", "yes");
                request.Write("{\"ok\":true}");
                return true;
            });
            using HttpClient http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + ts.Port + "/") };

            // The path unescapes to "api/echo it"; the query is split at & before decoding, so %26
            // stays inside the value, and + becomes a space, giving "first name" = "Ann B&C".
            HttpRequestMessage post = new HttpRequestMessage(HttpMethod.Post, "api/echo%20it?first+name=Ann+B%26C&x=1") { Content = new StringContent("hello") };
            // Only the first colon separates header name from value, so the value keeps its inner
            // colon.
            post.Headers.Add("X-Test", " a:b ");
            HttpResponseMessage reply = http.Send(post);
            Assert.Equal("POST|api/echo it|Ann B&C|a:b|hello", seen);
            Assert.Equal("application/json", reply.Content.Headers.ContentType.MediaType);
            Assert.Equal("yes", reply.Headers.GetValues("X-Reply").Single());
            Assert.Equal("{\"ok\":true}", await reply.Content.ReadAsStringAsync());

            // a body larger than the 60 KiB buffer, sent after "100 Continue", as curl does
            string big = new string('x', 70000);
            post = new HttpRequestMessage(HttpMethod.Post, "big") { Content = new StringContent(big) };
            // Adds Expect: 100-continue, so the server has to cope with the interim reply and then
            // read a 70000-byte body over several buffer fills.
            post.Headers.ExpectContinue = true;
            http.Send(post);
            Assert.Equal("POST|big|||" + big, seen);

            // headers that come in two pieces
            using TcpClient raw = ts.Connect();
            raw.GetStream().Write(Encoding.ASCII.GetBytes("POST /split HTTP/1.1\r\n"));
            // The pause makes the request line and the rest arrive in separate reads.
            Thread.Sleep(100);
            TestServer.Send(raw, "Content-Length: 3\r\n\r\nabc");
            Assert.Equal("POST|split|||abc", seen);

            reply = http.Send(new HttpRequestMessage(HttpMethod.Get, "gone"));
            Assert.Equal(HttpStatusCode.NotFound, reply.StatusCode);
            Assert.Equal("gone", await reply.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task StaticFilesComeFromTheFoldersGivenWithAddPath()
        {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string site = Path.Combine(root, "site");
            Directory.CreateDirectory(site);
            File.WriteAllText(Path.Combine(root, "secret.txt"), "secret");
            File.WriteAllText(Path.Combine(site, "index.html"), "<h1>Home</h1>");
            File.WriteAllText(Path.Combine(site, "a.css"), "0123456789");
            // Multiplying by 7 and truncating to a byte covers every byte value, so a file passed
            // through text decoding would not compare equal.
            byte[] png = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(Path.Combine(site, "pic.png"), png);
            using TestServer ts = new TestServer();
            ts.Server.AddPath(site);
            using HttpClient http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + ts.Port + "/") };

            HttpResponseMessage reply = await http.GetAsync("");
            Assert.Equal("<h1>Home</h1>", await reply.Content.ReadAsStringAsync());
            Assert.Equal("text/html", reply.Content.Headers.ContentType.MediaType);
            reply = await http.GetAsync("pic.png");
            Assert.Equal("image/png", reply.Content.Headers.ContentType.MediaType);
            Assert.Equal(png, await reply.Content.ReadAsByteArrayAsync());

            HttpRequestMessage range = new HttpRequestMessage(HttpMethod.Get, "a.css");
            range.Headers.Add("Range", "bytes=4-");
            reply = http.Send(range);
            Assert.Equal("text/css", reply.Content.Headers.ContentType.MediaType);
            // Offsets start at zero, so bytes=4- skips "0123" and returns the rest; bytes=1-3
            // below includes both ends and yields "123".
            Assert.Equal("456789", await reply.Content.ReadAsStringAsync());
            range = new HttpRequestMessage(HttpMethod.Get, "a.css");
            range.Headers.Add("Range", "bytes=1-3");
            Assert.Equal("123", await http.Send(range).Content.ReadAsStringAsync());

            Assert.Equal("Sorry resource is not exists", await http.GetStringAsync("missing.txt"));
            using TcpClient raw = ts.Connect();
            // Sent raw because HttpClient would remove the dot segment; secret.txt lies one level
            // above the served folder and must not be returned.
            Assert.Equal("Sorry resource is not exists", TestServer.Send(raw, "GET /../secret.txt HTTP/1.1\r\n\r\n").Contents);
            Directory.Delete(root, true);
        }

        [Fact]
        public void ServerClosesAConnectionThatTheClientEnds()
        {
            using TestServer ts = new TestServer();
            using TcpClient shut = ts.Connect();
            Assert.NotNull(TestServer.Send(shut, "GET /a HTTP/1.1\r\n\r\n").Contents);
            shut.Client.Shutdown(SocketShutdown.Send);
            // Half-closing the sending side after a complete request must make the server close
            // its end within five seconds.
            Assert.True(TestServer.ClosedByServer(shut));

            using TcpClient close = ts.Connect();
            Assert.NotNull(TestServer.Send(close, "GET /a HTTP/1.1\r\nConnection: close\r\n\r\n").Contents);
            Assert.True(TestServer.ClosedByServer(close));

            using TcpClient cut = ts.Connect(); // ends in the middle of its body
            // Content-Length promises 10 bytes but only 3 come before the client stops sending.
            cut.GetStream().Write(Encoding.ASCII.GetBytes("POST /a HTTP/1.1\r\nContent-Length: 10\r\n\r\nabc"));
            cut.Client.Shutdown(SocketShutdown.Send);
            Assert.True(TestServer.ClosedByServer(cut));
        }

        [Fact]
        public void DisposeFreesThePortAndANewServerStillKeepsConnectionsAlive()
        {
            TestServer first = new TestServer();
            first.Dispose();
            // After Dispose nothing listens on the port, so connecting fails.
            Assert.Throws<SocketException>(() => first.Connect());

            using TestServer ts = new TestServer(request => { request.Write("answer " + request.UriC); return true; });
            using TcpClient client = ts.Connect();
            Assert.Equal("answer 1", TestServer.Send(client, "GET /1 HTTP/1.1\r\n\r\n").Contents);
            // Both requests share one TcpClient, so the server must keep it open after the first
            // reply; UriC arrives without its leading slash.
            Assert.Equal("answer 2", TestServer.Send(client, "GET /2 HTTP/1.1\r\n\r\n").Contents);
        }
    }
}
