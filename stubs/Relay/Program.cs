// Runs the relay stand-in on this machine: type a pairing code shown by the game to confirm it.
using System;

namespace BelreLio.Relay
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length == 2 && args[0] == "--port" ? int.Parse(args[1]) : 5080;
            using var relay = new RelayServer(port);
            relay.Log += Console.WriteLine;
            relay.Start();
            Console.WriteLine("relay stand-in on " + relay.Url + "; type a pairing code to confirm it, or an empty line to stop");
            string line;
            while (!string.IsNullOrWhiteSpace(line = Console.ReadLine()))
                Console.WriteLine(relay.Confirm(line) != null ? "confirmed" : "unknown or expired code");
        }
    }
}
