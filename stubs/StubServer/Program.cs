// Stand-in for the launcher's servers: StubServer.exe [port], 8080 by default (see Server.cs).
using System;
using System.IO;
using System.Threading;

namespace StubServer
{
    public class Program
    {
        public static void Main(String[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            new Server(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data")).Start(port);
            Console.WriteLine("Stand-in server listening on port {0}", port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
