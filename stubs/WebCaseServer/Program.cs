// Starts the stand-in case server: address from the first argument, default http://127.0.0.1:8090/
using System;
using System.Threading;

namespace WebCaseServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string url = args.Length > 0 ? args[0] : "http://127.0.0.1:8090/";
            new CaseServer(url).Start();
            Console.WriteLine("Stand-in case server listening on " + url + " (Ctrl+C to stop)");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
