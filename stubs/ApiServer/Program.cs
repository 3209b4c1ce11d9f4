/*
 * Starts ApiServer on the given prefix and blocks forever.
 */
using System;
using System.Threading;

namespace MyVpnWindows.Stubs
{
    public static class Program
    {
        // ApiServer [prefix] [node]: serves until Ctrl+C.
        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8080/";
            string node = args.Length > 1 ? args[1] : "127.0.0.1:8443";
            using (var server = new ApiServer(prefix, node))
            {
                server.Start();
                Console.WriteLine("Stand-in API server listening on " + server.BaseUrl + " (node " + node + "). Ctrl+C ends it.");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
