// Starts one unit stand-in in the working folder: UnitStandIn COM<n> <product code> [firmware] [dmx]
// e.g. "COM3 99 203" for a Flip-Flat, "COM4 20 dmx" for a Flat-Man XL2. It runs until Ctrl+C.
using System;
using System.Linq;
using System.Threading;

namespace UnitStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2 || !args[0].StartsWith("COM") || !int.TryParse(args[1], out int product))
            {
                Console.WriteLine("Usage: UnitStandIn COM<n> <product code> [firmware] [dmx]");
                return 1;
            }
            int firmware = args.Length > 2 && int.TryParse(args[2], out int f) ? f : 203;
            bool dmx = args.Any(a => a.Equals("dmx", StringComparison.OrdinalIgnoreCase));
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            using (new Unit(args[0], product, firmware, dmx, Console.Out))
            {
                Console.WriteLine("Unit " + product + (dmx ? " (DMX)" : " firmware " + firmware) + " on ./" + args[0] + ". Ctrl+C ends it.");
                stop.Wait();
            }
            return 0;
        }
    }
}
