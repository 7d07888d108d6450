// Stand-in for the launcher's servers: StubServer.exe [port] [httpsPort], port 8080 by default, https only
// with a second number (see Server.cs).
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
            int httpsPort = args.Length > 1 ? int.Parse(args[1]) : 0;
            new Server(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data")).Start(port, httpsPort);
            Console.WriteLine("Stand-in server listening on port {0}", port);
            if (httpsPort > 0) Console.WriteLine("and for https on port {0}", httpsPort);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
