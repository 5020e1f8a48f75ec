/*
 * Calls the server at ServerAddress over HTTP through WebRequest; the GET and the form-encoded
 * POST each return the response body as a string.
 */
using System.Text;
using System.Net;
using System.IO;

namespace GALRIVIO.JsonWebService
{
    public class WebApi
    {
        public string ServerAddress = "http://127.0.0.1:8080/";

        private const int BufferSize = 65536;
        
        private byte[] receiveBuffer = new byte[BufferSize];

        protected string ExecHttpGet(string uri)
        {
            WebRequest myWebRequest = WebRequest.Create(ServerAddress + uri);
            myWebRequest.Method = "GET";
            using (WebResponse myWebResponse = myWebRequest.GetResponse())
            using (StreamReader myStreamReader = new StreamReader(myWebResponse.GetResponseStream()))
            {
                return myStreamReader.ReadToEnd();
            }
        }

        protected string ExecHttpPost(string uri, string data)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ServerAddress + uri);
            request.Method = "POST";
            // The content length counts UTF-8 bytes, to match the bytes written below.
            request.ContentLength = Encoding.UTF8.GetByteCount(data);
            request.ContentType = "application/x-www-form-urlencoded";
            request.KeepAlive = true;
            Stream requestStream = request.GetRequestStream();
            byte[] postBuffer = Encoding.UTF8.GetBytes(data);
            requestStream.Write(postBuffer, 0, postBuffer.Length);
            requestStream.Close();

            try
            {
                // GetResponse throws for error status codes and network failures; both end in the
                // catch, and the method returns "".
                WebResponse response = request.GetResponse();
                using (StreamReader responseStream = new StreamReader(response.GetResponseStream()))
                {
                    return responseStream.ReadToEnd();
                }
            }
            catch{}
            return "";
        }
    }
}
