/*
 * Reads one HTTP message from an already connected TcpClient and splits it into a first line,
 * header lines and an optional body. The constructor does all the work. It fills a BufferHttp
 * until one of three things happens: the blank line that ends the headers is in it, the buffer is
 * full, or the peer closes. It then pulls lines out with ReadLine, calls interpretCommand, and
 * uses the Content-Length header to keep reading until the whole body has arrived. Callers read
 * the results from the public fields once the constructor returns.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace GALRIVIO.JsonWebService
{
    /// <summary>
    /// Class for https client receives reply from server.
    /// </summary>
    public partial class HttpReceiver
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
        
        private string commandRaw;

        /// <summary>
        /// Linear search by exact, case-sensitive name; returns "" both when the name is absent and
        /// when no parameters were parsed.
        /// </summary>
        public string GetParam(string name)
        {
            if (paramNames == null || paramNames.Length == 0) return "";
            for (int i = 0; i < paramNames.Length; i++)
            {
                if (paramNames[i] == name)
                    return paramValues[i];
            }
            return "";
        }

        /// <summary>
        /// Header names match case-sensitively, so "content-length" would not find
        /// "Content-Length"; the loop has no null check, so headerNames must be filled before this
        /// is called.
        /// </summary>
        public string GetHeader(string headerName)
        {
            for (int i = 0; i < headerNames.Length; i++)
            {
                if (headerNames[i] == headerName)
                    return headerValues[i];
            }
            return "";
        }

        /// <summary>
        /// Constructor: Parse query line and receive entity
        /// </summary>
        /// <param name="cli"></param>
        public HttpReceiver(TcpClient cli)
        {
            
            List<string> lstHeaders = new List<string>();
            BufferHttp buff = new BufferHttp();
            Tools.log("Start HttpReceiver");
            Client = cli;
            NetworkStream nws = Client.GetStream();
            
            int size = 0;
            
            buff.Clear();
            try
            {
                // Read errors are ignored and leave size at 0, so a failed first read ends with no
                // fields parsed.
                size = nws.Read(buff.Buffer, 0, BufferHttp.BufferSize);
            }
            catch{}
            buff.Length += size;

            // Keeps reading until the header terminator is seen, the 60k buffer is full or the
            // connection drops; headers longer than the buffer stop the loop with whatever has
            // arrived.
            while(!buff.HasEmptyLine() && buff.Length < BufferHttp.BufferSize && Client.Connected){
                if(nws.DataAvailable){
                    Tools.log("Reading ...");
                    try
                    {
                        size = nws.Read(buff.Buffer, buff.Length, BufferHttp.BufferSize - buff.Length);
                    }
                    catch{}
                    buff.Length += size;
                }else{
                    Tools.log("Waiting ...");
                    // Poll reports readable with zero bytes available only after the peer has shut
                    // down, so closing here makes Connected false and ends the loop.
                    if (Client.Client.Poll(0, SelectMode.SelectRead) && Client.Available == 0) Client.Close(); // the other side has closed
                }
            }

            Tools.log("After first batch read" );
            // size is the count from the most recent read, not the total; parsing only happens
            // when that read returned data.
            if (size > 0)
            {
                commandRaw = buff.ReadLine();
                lstHeaders.Clear();
                string header = buff.ReadLine();
                // ReadLine returns "" on the blank line after the headers and null when the buffer
                // runs out, so either ends the header list and leaves Head at the first body byte.
                while (!string.IsNullOrEmpty(header))
                {
                    lstHeaders.Add(header);
                    header = buff.ReadLine();
                }
                Headers = lstHeaders.ToArray();
                
                interpretCommand();
                
                Tools.log("After interpret command");
                
                string contentLength = GetHeader("Content-Length");
                int conLength = 0;
                // A missing header gives "" and a non-numeric one fails TryParse; both leave
                // conLength at 0 and skip the body.
                int.TryParse(contentLength, out conLength);
                if(conLength>0){
                    //Waiting for replaing buffer
                    size = 0;
                    // Each blocking read waits at most one second before throwing, which the catch
                    // below reports before the loop tries again.
                    nws.ReadTimeout = 1000;
                    // Grows the buffer so the full body fits after Head; for example, Head 300
                    // with Content-Length 70000 gives 70300 bytes.
                    if (buff.Head + conLength > buff.Buffer.Length) Array.Resize(ref buff.Buffer, buff.Head + conLength);
                    do{
                        try
                        {
                            if (nws.DataAvailable)
                            {
                                size = nws.Read(buff.Buffer, buff.Length, buff.Buffer.Length - buff.Length);
                                buff.Length += size;
                            }
                            else if (conLength > buff.Remains && Client.Client.Poll(0, SelectMode.SelectRead) && Client.Available == 0) Client.Close(); // the other side has closed
                        }
                        catch(Exception e) {
                            Console.ForegroundColor = ConsoleColor.Red;
                            Console.WriteLine("MyHttpRequest: EXCEPTION WHEN LOADING CONTENT");
                            Console.WriteLine(e.Message);
                            Console.ResetColor();
                        }
                    }while(conLength > buff.Remains && Client.Connected) ;
                    // Remains is Length minus Head, the body bytes received so far. Everything
                    // after Head is decoded as UTF-8, and if nothing arrived, Contents stays null.
                    if(buff.Remains > 0)
                        Contents = buff.ReadToEnd();
                } // conLength
                Tools.log("After read content");
            }// if size
            Tools.log("Exit HttpReceiver");
        } // constructor
        
    }
}
