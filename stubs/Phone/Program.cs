// Starts the stand-in phone: Phone <folder> <host:port> <address> <pin>
using System;
using System.Net;
using System.Threading;

namespace Phone
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int colon = args[1].LastIndexOf(':');
            IPEndPoint at = new IPEndPoint(IPAddress.Parse(args[1].Substring(0, colon)), int.Parse(args[1].Substring(colon + 1)));
            int port = new StandInPhone(args[0], at, args[2], args[3]).Start();
            Console.WriteLine("Phone " + args[2] + " serving " + args[0] + " on port " + port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
