/*
 * Reads one HTTP request from a connection accepted by the server and writes the reply back on the
 * same connection. The constructor fills a BufferHttp until the blank line after the headers
 * arrives, then parses the request line and headers. It answers an "Expect: 100-continue" header
 * with an interim reply, then reads as many body bytes as Content-Length asks for into Contents. A
 * handler then sets RContentType and adds lines with AddRHeader before calling one of the Write
 * overloads. Each Write builds the status line from VersionC and appends every RHeader line. All
 * Write overloads catch and drop every error, so a failed send is not reported to the caller.
 */
using System;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace GALRIVIO.JsonWebService
{
    /// <summary>
    /// Class to process reqest from client side.
    /// Recv request from browser via out client
    /// Send reply via our client to browser.
    /// </summary>

    public partial class MyHttpRequest: IDisposable
    {
        public TcpClient Client;
        
        public string Command;
        public string UriC;
        public string VersionC;
        public string[] Params;
        private string[] paramNames;
        private string[] paramValues;
        
        private string[] headerNames;
        private string[] headerValues;
        
        public string[] Headers;
        public string[] Elements;
        public string[] resourceReq;
        public string Contents;
        /// <summary>
        /// Content type used by Write(string) and Write(byte[]); an empty or null value leaves the
        /// Content-Type header out.
        /// </summary>
        public string RContentType = "text/plain";
        /// <summary>
        /// Extra response header lines, already formatted as "Name: value", sent by every Write
        /// overload.
        /// </summary>
        public string[] RHeader = new string[0];
        
        private string commandRaw;
        
        /// <summary>
        /// Get the Param in query-string command.
        /// </summary>
        /// <param name="name">Name of the Param</param>
        /// <returns>Value of the Param</returns>
        public string GetParam(string name)
        {
            // Returns "" both for an unknown name and when no parameters were parsed; matching is
            // exact and case-sensitive.
            if (paramNames == null || paramNames.Length==0) return "";
            for(int i = 0; i< paramNames.Length; i++)
            {
                if (paramNames[i] == name)
                    return paramValues[i];
            }
            return "";
        }

        /// <summary>
        /// Get the request Headers value by name
        /// </summary>
        /// <param name="headerName">Name of the header</param>
        /// <returns>Value of the header</returns>
        public string GetHeader(String headerName)
        {
            // Header names match case-sensitively; headerNames must be filled before this is
            // called, as the loop has no null check.
            for (int i = 0; i < headerNames.Length; i++)
            {
                if (headerNames[i] == headerName)
                    return headerValues[i];
            }
            return "";
        }

        /// <summary>
        /// Grows the array by one on each call; AddRHeader("Cache-Control", "no-cache") appends
        /// "Cache-Control: no-cache", and adding the same name twice sends it twice.
        /// </summary>
        public void AddRHeader(string hType, string hValue)
        {
            int len = RHeader.Length;
            Array.Resize<string>(ref RHeader, len + 1);
            RHeader[len] = hType + ": " + hValue;
        }

        /// <summary>
        /// Constructor for receive request via the TCP client
        /// </summary>
        /// <param name="cli">An object TcpClient accept by TcpListen</param>
        public MyHttpRequest(TcpClient cli)
        {
            List<String> lstHeaders = new List<string>();
            BufferHttp buff = new BufferHttp();
            Client = cli;
            NetworkStream nws = Client.GetStream();
            
            int size = 0;
            buff.Clear();
            
            try
            {
                // Read errors are ignored and leave size at 0, which skips all parsing below.
                if(Client.Connected)
                size = nws.Read(buff.Buffer, 0, BufferHttp.BufferSize);
            }
            catch{}
            buff.Length += size;
            // Waiting next, until the empty line that ends the headers
            while (!buff.HasEmptyLine() && buff.Length < BufferHttp.BufferSize && Client.Connected)
            {
                // The loop ends when the header terminator is seen, 60k bytes have arrived or the
                // peer closes.
                if (nws.DataAvailable)
                {
                    try
                    {
                        size = nws.Read(buff.Buffer, buff.Length, BufferHttp.BufferSize - buff.Length);
                    }catch{}
                    buff.Length += size;
                }
                else
                {
                    // With no data yet, this sleeps 1 ms, writes a zero-length block and then
                    // polls. A readable socket with nothing available means the peer has shut
                    // down, and closing it makes Connected false to end the loop.
                    Thread.Sleep(1);// waiting until read bytes
                    nws.Write(buff.Buffer, 0, 0);
                    if (Client.Client.Poll(0, SelectMode.SelectRead) && Client.Available == 0) Client.Close(); // the other side has closed
                }
            }
            Tools.log("After read stream");
            // size holds the count of the most recent read only; headers are parsed when that read
            // returned bytes.
            if (size > 0)
            {
                commandRaw = buff.ReadLine();
                lstHeaders.Clear();
                string header = buff.ReadLine();
                // ReadLine gives "" at the blank line and null at the end of the buffer; either
                // stops the header list with Head at the first body byte.
                while (!string.IsNullOrEmpty(header))
                {
                    lstHeaders.Add(header);
                    header = buff.ReadLine();
                }
                
                Headers = lstHeaders.ToArray();
                Tools.log("Before interpret command");
                
                interpretCommand();
                Tools.log("After interpret");
                
                if (GetHeader("Expect") == "100-continue")
                {
                    // Sends the interim reply with Content-Length: 0 and the RHeader lines before
                    // the body is read.
                    Write("100 Continue","");
                }
                string contentLength = GetHeader("Content-Length");
                int conLength = 0;
                // A missing or non-numeric Content-Length leaves conLength at 0, and no body is
                // read.
                int.TryParse(contentLength, out conLength);
                if (conLength > 0)
                {
                    Tools.log("Getting Content");
                    //Waiting for replaing buffer
                    size = 0;
                    // Caps each blocking read at one second; a timeout is caught and printed
                    // below, and the loop tries again while the peer stays connected.
                    nws.ReadTimeout = 1000;
                    // Grows the buffer so the whole body fits after the headers; Head 400 and
                    // Content-Length 100000 give 100400 bytes.
                    if (buff.Head + conLength > buff.Buffer.Length) Array.Resize(ref buff.Buffer, buff.Head + conLength);
                    do{
                        try
                        {
                            if ( nws.DataAvailable )
                            {
                                size = nws.Read(buff.Buffer, buff.Length, buff.Buffer.Length - buff.Length);
                                buff.Length += size;
                            }
                            else if (conLength > buff.Remains && Client.Client.Poll(0, SelectMode.SelectRead) && Client.Available == 0) Client.Close(); // the other side has closed
                        }catch(Exception e) {
                            Console.ForegroundColor = ConsoleColor.Red;
                            Console.WriteLine("MyHttpRequest: EXCEPTION WHEN LOADING CONTENT");
                            Console.WriteLine(e.Message);
                            Console.ResetColor();
                        }
                    }while(conLength > buff.Remains && Client.Connected);
                    // The bytes after Head are decoded as UTF-8 into Contents; with none, Contents
                    // stays null.
                    if (buff.Remains > 0)
                        Contents = buff.ReadToEnd();
                    Tools.log("After Content");
                }//conLength
            }// if size
            buff.Buffer = null;
            lstHeaders = null;
            nws = null;
        }//constructor
        

        /// <summary>
        /// Write with code 200 OK
        /// </summary>
        /// <param name="toSent"></param>
        public void Write(string toSent)
        {
            try
            {
                NetworkStream nws = Client.GetStream();

                StringBuilder buff = new StringBuilder();

                // The status is always 200 OK, with VersionC echoed in front of it.
                buff.AppendLine(VersionC + " 200 OK");
                if (!string.IsNullOrEmpty(RContentType))
                {
                    buff.AppendLine("Content-Type: " + RContentType);
                }
                // The length counts UTF-8 bytes of the body, since the whole reply is encoded as
                // UTF-8 below; "héllo" gives 6.
                buff.AppendLine("Content-Length: " + Encoding.UTF8.GetByteCount(toSent).ToString());
                foreach (string lh in RHeader)
                {
                    buff.AppendLine(lh);
                }
                buff.AppendLine("");
                buff.Append(toSent);
                byte[] bts = Encoding.UTF8.GetBytes(buff.ToString());
                nws.Write(bts, 0, bts.Length);
                nws.Flush();
                buff = null;
                nws = null;
                bts = null;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Write to client - ok
        /// </summary>
        /// <param name="toSent">all bytes to sent</param>
        public void Write(byte[] toSent)
        {
            try
            {
                NetworkStream nws = Client.GetStream();

                StringBuilder buff = new StringBuilder();

                buff.AppendLine(VersionC + " 200 OK");
                if (!string.IsNullOrEmpty(RContentType))
                {
                    buff.AppendLine("Content-Type: " + RContentType);
                }
                // The header text is encoded as UTF-8, and the body bytes are written after it
                // unchanged, so binary bodies keep their exact length.
                buff.AppendLine("Content-Length: " + toSent.Length.ToString());
                foreach (string lh in RHeader)
                {
                    buff.AppendLine(lh);
                }
                buff.AppendLine("");
                byte[] bts = Encoding.UTF8.GetBytes(buff.ToString());
                nws.Write(bts, 0, bts.Length);
                nws.Write(toSent, 0, toSent.Length);
                nws.Flush();
                buff = null;
                nws = null;
                bts = null;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Write with custom reply code
        /// for partial or 404 not found.
        /// </summary>
        /// <param name="replyUri">Reply code 206 Prartital Content, 404 Not Found.</param>
        /// <param name="toSent">Contents to sent.</param>
        public void Write(string replyUri, string toSent)
        {
            try
            {
                NetworkStream nws = Client.GetStream();
                StringBuilder buff = new StringBuilder();
                // replyUri follows VersionC on the status line, e.g. "404 Not Found"; no
                // Content-Type is sent here, only the length and the RHeader lines.
                buff.AppendLine(VersionC + " " + replyUri);
                buff.AppendLine("Content-Length: " + Encoding.UTF8.GetByteCount(toSent).ToString());
                foreach(string lh in RHeader)
                {
                    buff.AppendLine(lh);
                }
                buff.AppendLine("");
                buff.Append(toSent);
                byte[] bts = Encoding.UTF8.GetBytes(buff.ToString());
                nws.Write(bts, 0, bts.Length);
                nws.Flush();
                buff = null;
                nws = null;
            }
            catch { 
            }
        }

        public void Dispose()
        {
        }
    }
}
