using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnitStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalvaLix.Tests
{
    /// <summary>
    /// A working folder with an ASCOM Profile of its own, where unit stand-ins run and the tool is
    /// started as a user starts it there.
    /// </summary>
    public sealed class Bench : IDisposable
    {
        private readonly string home = Directory.GetCurrentDirectory();
        private readonly string folder = Directory.CreateTempSubdirectory("ralvalix").FullName;
        private readonly List<Unit> units = new List<Unit>();

        public Bench()
        {
            // The driver polls on a timer that runs on the thread pool, which the test runner
            // otherwise keeps busy enough to hold back its first ticks.
            ThreadPool.SetMinThreads(16, 16);
            Directory.SetCurrentDirectory(folder);
            Environment.SetEnvironmentVariable("ASCOM_PROFILE", Path.Combine(folder, "profile"));
        }

        public Unit Start(string comPort, int product, bool dmx = false)
        {
            var unit = new Unit(comPort, product, 203, dmx);
            units.Add(unit);
            return unit;
        }

        public (int Code, string Output) Tool(params string[] args) => Run("", args);

        /// <summary>The tool's SETUP, answered with the given line.</summary>
        public string Setup(string answer = "1") => Run(answer + "\n", "SETUP").Output;

        private static (int Code, string Output) Run(string input, params string[] args)
        {
            var screen = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            Console.SetIn(new StringReader(input));
            try
            {
                int code = FFCommand.Main(args);
                return (code, output.ToString().Replace("\r", ""));
            }
            finally
            {
                Console.SetOut(screen);
            }
        }

        public static bool WaitFor(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.ElapsedMilliseconds > 5000) { return false; }
                Thread.Sleep(50);
            }
            return true;
        }

        public void Dispose()
        {
            units.ForEach(unit => unit.Dispose());
            Directory.SetCurrentDirectory(home);
            Directory.Delete(folder, true);
        }
    }
}
