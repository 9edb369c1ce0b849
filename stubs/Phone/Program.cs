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
            int port = new StandInPhone(args[0], IPEndPoint.Parse(args[1]), args[2], args[3]).Start();
            Console.WriteLine("Phone " + args[2] + " serving " + args[0] + " on port " + port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
