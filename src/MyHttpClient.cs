/*
 * Sends one HTTP request over a TCP connection opened in the constructor and returns the body of
 * the reply. GetResponse builds the request from the public fields: a request line, a Connection
 * header, and an optional Content-Length and body. It then hands the same TcpClient to
 * HttpReceiver to read the answer.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;

namespace GALRIVIO.JsonWebService
{
    /// <summary>
    /// Client class to send a request 
    /// </summary>
    public class MyHttpClient
    {
        private TcpClient client = new TcpClient();
        
        public string Methode= "GET";
        public bool KeepAlive= true;
        public string HTTPVersion= "1.1";
        public string Content = "";

        public MyHttpClient(string ip, int port)
        {
            // This TcpClient constructor connects synchronously, replacing the unconnected
            // instance from the field initializer.
            client = new TcpClient(ip, port);
        }

        /// <summary>
        /// Check tcp connected
        /// </summary>
        public bool Connected
        {
            get
            {
                return client.Connected;
            }
        }
        
        /// <summary>
        /// Create query line and header. Then receiver server reply.
        /// </summary>
        /// <returns></returns>
        public string GetResponse(string uri)
        {
            Tools.log("GetResponse");
            //Write
            NetworkStream nss = client.GetStream();
            StringBuilder sb = new StringBuilder();
            sb.Append(Methode);
            sb.Append(" ");
            sb.Append(uri);
            sb.Append(" ");
            // AppendLine ends lines with Environment.NewLine, which is "\r\n" on Windows and "\n"
            // elsewhere; BufferHttp.ReadLine on the receiving side accepts both.
            sb.AppendLine("HTTP/"+HTTPVersion);
            sb.Append("Connection: ");
            sb.AppendLine(KeepAlive?"Keep-Alive":"Close");
            // The length counts UTF-8 bytes, so "é" adds 2, matching the bytes written below.
            if(! string.IsNullOrEmpty(Content)) sb.AppendLine("Content-Length: " + Encoding.UTF8.GetByteCount(Content));
            sb.AppendLine("");
            if(! string.IsNullOrEmpty(Content)) sb.Append(Content);
            Tools.log("Convert to byte");
            byte[] wb = Encoding.UTF8.GetBytes(sb.ToString());
            Tools.log("Send GetResponse");
            nss.Write(wb, 0, wb.Length);
            HttpReceiver mrq = new HttpReceiver(client);
            // Contents is null when the reply had no positive Content-Length or its body never
            // arrived.
            string cont = mrq.Contents;
            // Set all to null 
            mrq.Client = null;
            mrq.Command = null;
            mrq.Contents = null;
            mrq.Elements = null;
            mrq.Headers = null;
            mrq.Params = null;
            mrq.resourceReq = null;
            mrq.UriC = null;
            mrq.VersionC = null;
            nss = null;
            sb = null;
            wb = null;
            mrq = null;

            return cont;
        }
    }
}
