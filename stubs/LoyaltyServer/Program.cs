// Replacement of the loyalty service, started from a shell:
//   mono LoyaltyServer.exe [port] [seed file]
using System;
using System.IO;
using System.Threading;

namespace LoyaltyServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 8585;
            var seed = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.json");
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            using (new LoyaltyHost(port, seed))
            {
                Console.WriteLine($"Loyalty service replacement on http://127.0.0.1:{port}/ (web API /api/, WebSocket /ws, POST /rpc/{{method}}, GET /state)");
                stop.WaitOne();
            }
        }
    }
}
