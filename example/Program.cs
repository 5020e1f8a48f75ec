using System;
using GALRIVIO.JsonWebService;

namespace Example
{
    /// <summary>
    /// The caller's processor: answers /api/echo, leaves every other path to the static files.
    /// </summary>
    public class EchoProcessor : IProcessRequest
    {
        public bool Process(MyHttpRequest request)
        {
            if (request.UriC != "api/echo") return false;
            request.RContentType = "application/json";
            request.Write(JSON.Serialize(new { name = request.GetParam("name"), body = request.Contents }));
            return true;
        }
    }

    public class Program
    {
        /// <summary>
        /// Usage: Example PORT FOLDER
        /// </summary>
        public static void Main(string[] args)
        {
            AdminServer server = new AdminServer(int.Parse(args[0]), new EchoProcessor());
            server.AddPath(args[1]);
            Console.WriteLine("Listening on port " + args[0] + ", serving " + args[1] + ". Press Enter to stop.");
            Console.ReadLine();
            server.Dispose();
        }
    }
}
