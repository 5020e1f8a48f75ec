/*
 * Runs a small threaded HTTP server: one thread accepts TCP connections on a port and starts a
 * thread per connection. Each connection thread parses requests with MyHttpRequest in a loop and
 * gives every request to the supplied IProcessRequest first. A static file from the registered
 * folders is served only when Process returns false. File contents are cached in a static table
 * shared by all threads, and byte ranges from the Range header are cut from the cached bytes. One
 * connection serves several requests until the client asks to close, disconnects, an error occurs
 * or the server is disposed.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
//-----------------------------------------------------
namespace GALRIVIO.JsonWebService
{
    public class Tools
    {
        /// <summary>
        /// Writes to the Trace listeners, with the time as HH:mm:ss.fff placed directly before the
        /// message.
        /// </summary>
        public static void log(string message)
        {
            System.Diagnostics.Trace.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + message);
        }
    }
    /// <summary>
    /// The Custom Server
    /// </summary>
    public class AdminServer : IDisposable
    {
        private bool serverRunning = true;
        /// <summary>
        /// Maps a full resource path to the file's bytes; being static, it is shared by every
        /// AdminServer and every connection thread, and entries are added but never removed here.
        /// </summary>
        private static Hashtable FileBuffer = new Hashtable();
        private Thread runner;
        private bool run;
        private TcpListener listen;
        private IProcessRequest theProcessor;
        private bool debug = false;
        /// <summary>
        /// The same list object is passed to each connection thread, so folders added after start
        /// are seen by later lookups.
        /// </summary>
        private List<string> allPath = new List<string>();
        
        
        public AdminServer(int port, IProcessRequest processor)
        {
            if(processor == null)
                throw new Exception("Processor class must be provided.");
            run = true;
            theProcessor = processor;
            runner = new Thread(ThreadRunner);
            // The port is passed boxed as the thread argument and unboxed in ThreadRunner.
            runner.Start(port);
            if(debug)
                Console.WriteLine("Server Started");
        }

        public void AddPath(string path)
        {
            if (Directory.Exists(path))
            {
                // A trailing separator is added so file names can be appended directly, as Process
                // does.
                if (!path.EndsWith("" + Path.DirectorySeparatorChar)) path += Path.DirectorySeparatorChar;
                allPath.Add(path);
            }
        }        

        private void ThreadRunner(object par)
        {
            try
            {
                listen = new TcpListener(IPAddress.Any, (int)par);
                listen.Start(0);
                while(run){
                    // Polling Pending with a 1 ms sleep lets the loop notice run turning false
                    // without blocking in AcceptTcpClient.
                    if(listen.Pending()){
                        TcpClient cl = listen.AcceptTcpClient();
                        Thread newClient = new Thread(Process);
                        // Each connection gets its own thread, with the client, the processor and
                        // the shared folder list packed into an object array.
                        newClient.Start(new object[] { cl, theProcessor, allPath });
                    }
                    Thread.Sleep(1);
                }
            }catch(Exception e){
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(e.Message);
                Console.ResetColor();
            }
        }

        private void Process(object par)
        {
            object[] parm = (object[])par;
            TcpClient client = (TcpClient)parm[0];
            IProcessRequest Processor = (IProcessRequest)parm[1];
            List<string> paths = (List<string>)parm[2];
            // Starts true, so a connection stays open for more requests unless the client sends
            // Connection: close.
            bool keepAlive = true;
            do
            {
                Tools.log("Start MyHttpRequest" );
                try
                {
                    MyHttpRequest request = new MyHttpRequest(client);
                    Tools.log("After create" );
                    if (!string.IsNullOrEmpty(request.Command))
                    {
                        // Check disallow KEEP-ALIVE set by client
                        if (request.GetHeader("Connection").ToUpper() == "KEEP-ALIVE")
                        {
                            keepAlive = true;
                        }
                        else if (request.GetHeader("Connection").ToUpper() == "CLOSE")
                        {
                            keepAlive = false;
                        }

                        // The processor gets first claim on each request; only a false return
                        // falls through to static files.
                        if (!Processor.Process(request))
                        {
                            bool filePresent = false;
                            if (string.IsNullOrEmpty(request.UriC))
                            {
                                // An empty path is served as index.html.
                                request.UriC = "index.html";
                            }

                            foreach (string path in paths)
                            {
                                // Folders are tried in the order they were added, and the break
                                // below makes the first folder holding the file win.
                                string resourceName = path + request.UriC;
                                // IsInsideFolder rejects names such as "../x" that resolve outside
                                // the folder before the file is touched.
                                if (IsInsideFolder(path, resourceName) && File.Exists(resourceName))
                                {
                                    byte[] content = null;
                                    lock (FileBuffer) // use lock incase the same file is request at the same time.
                                    {
                                        // The first request reads the whole file into the cache;
                                        // later requests reuse those bytes even if the file
                                        // changes on disk.
                                        if (FileBuffer.ContainsKey(resourceName)) content = (byte[])FileBuffer[resourceName];
                                        else
                                        {
                                            using (FileStream rsr = new FileStream(resourceName, FileMode.Open, FileAccess.Read))
                                            {
                                                long length = rsr.Length;
                                                content = new byte[length];
                                                rsr.Read(content, 0, (int)length);
                                                FileBuffer.Add(resourceName, content);
                                            }
                                        }
                                    }
                                    // get ext and set contentType
                                    string ext = Path.GetExtension(resourceName);
                                    // Only these extensions get a specific type; ".js" gets an
                                    // empty type, so no Content-Type header is sent and the file
                                    // is written as bytes, while other extensions fall to
                                    // application/octet-stream.
                                    if (ext == ".html") request.RContentType = "text/html; charset=utf-8";
                                    else if (ext == ".js") request.RContentType = "";
                                    else if (ext == ".css") request.RContentType = "text/css; charset=utf-8";
                                    else if (ext == ".xml") request.RContentType = "text/xml; charset=utf-8";
                                    else if (ext == ".jpg") request.RContentType = "image/jpg";
                                    else if (ext == ".jpeg") request.RContentType = "image/jpeg";
                                    else if (ext == ".gif") request.RContentType = "image/gif";
                                    else if (ext == ".png") request.RContentType = "image/png";
                                    else if (ext == ".avi") request.RContentType = "movie/avi";
                                    else request.RContentType = "application/octet-stream";
                                    
                                    // process header-range for request partial.
                                    string rangeHeader = request.GetHeader("Range");
                                    long from = 0;
                                    // to = -1 means "to the end"; from and to form a half-open
                                    // range [from, to).
                                    long to = -1;
                                    // A header that matches none of the forms below leaves from 0
                                    // and to -1, which serves the whole file.
                                    if (!string.IsNullOrEmpty(rangeHeader))
                                    {
                                        if (rangeHeader.ToUpper().StartsWith("BYTES="))
                                            rangeHeader = rangeHeader.Substring(6);
                                        // "-500" on a 2000-byte file gives from 1500 with to still
                                        // -1, i.e. the last 500 bytes; a suffix longer than the
                                        // file starts at 0.
                                        if (rangeHeader.StartsWith("-"))
                                        {
                                            string[] hs = rangeHeader.Split('-');
                                            long.TryParse(hs[1], out from);
                                            from = Math.Max(0, content.Length - from); // "-N" asks for the last N bytes
                                        }
                                        else if (rangeHeader.EndsWith("-"))
                                        {
                                            // "100-" gives from 100 and the rest of the file.
                                            string[] hs = rangeHeader.Split('-');
                                            long.TryParse(hs[0], out from);
                                        }
                                        else if (rangeHeader.Contains("-"))
                                        {
                                            string[] hs = rangeHeader.Split('-');
                                            long.TryParse(hs[0], out from);
                                            // "100-199" gives from 100 and to 200, because HTTP
                                            // range ends are inclusive.
                                            if (long.TryParse(hs[1], out to)) to++; // the last byte is included
                                        }
                                        else // string is unknow we except.
                                        {
                                        }
                                    }// End of process header-range

                                    using (MemoryStream strm = new MemoryStream(content))
                                    {
                                        long length = strm.Length;
                                        long size = 0;
                                        // A start at or past the end makes size 0, so an empty
                                        // body is sent. An end past the file is clamped: a
                                        // 1000-byte file with "900-1999" gives to 1000 and size
                                        // 100.
                                        if (from >= length) from = -1;
                                        if (to == -1 || to > length) to = length;
                                        if (to != -1 && from != -1) if (to > from) size = to - from;

                                        byte[] buff = new byte[size];
                                        if (from >= 0) strm.Seek(from, SeekOrigin.Begin);
                                        if (size > 0) strm.Read(buff, 0, (int)size);

                                        // Text types are decoded to a string and sent through
                                        // Write(string), which recomputes Content-Length from the
                                        // re-encoded UTF-8.
                                        if (request.RContentType.StartsWith("text")) // is content is text type
                                        {
                                            request.Write(Encoding.UTF8.GetString(buff));
                                        }
                                        else
                                        {
                                            request.Write(buff);
                                        }
                                        filePresent = true;
                                    } // end use strm
                                    break; // break fore each paths
                                }
                            }
                            if (!filePresent)
                            {
                                // Sent through Write(string), with status 200 and the current
                                // RContentType.
                                request.Write("Sorry resource is not exists");
                            }
                        }
                    }
                    Tools.log("After serve");
                    request.Dispose();
                    request.Client = null;
                    request.Elements = null;
                    request.Headers = null;
                    request.Params = null;
                    request.resourceReq = null;
                    request.RHeader = null;
                    request = null;
                    // A closed client ends the keep-alive loop even if it asked for Keep-Alive.
                    if (!client.Connected)
                    {
                        
                        keepAlive = false;
                    }
                }
                catch
                {
                    // Any exception from parsing, the processor or serving ends the loop, and the
                    // client is then closed.
                    break;
                }
            } while (keepAlive && serverRunning);
            client.Close();
            client = null;
            Processor = null;
            paths = null;
        }

        private static bool IsInsideFolder(string folder, string file)
        {
            try
            {
                string root = Path.GetFullPath(folder);
                if (!root.EndsWith("" + Path.DirectorySeparatorChar)) root += Path.DirectorySeparatorChar;
                // The trailing separator stops "C:\web" from matching "C:\webx\a"; the comparison
                // ignores case, and any path error from GetFullPath returns false.
                return Path.GetFullPath(file).StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        public void Dispose()
        {
            // Connection threads check serverRunning only between requests, so a thread handling a
            // request finishes it before its loop stops.
            serverRunning = false;
            run = false;
            if(listen!=null)
                listen.Stop();
            // Waits for the accept thread to leave its loop; connection threads are not waited
            // for.
            runner.Join();
        }
    }
}
