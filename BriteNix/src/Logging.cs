using Serilog;

namespace BriteNix
{
    /// <summary>
    /// The driver's log: hands each message on to Serilog's shared logger, which the program
    /// that hosts the driver configures.
    /// </summary>
    internal static class Logging
    {
        internal static void Information(string message) => Log.Information(message);

        internal static void Warning(string message) => Log.Warning(message);

        internal static void Error(string message) => Log.Error(message);

        internal static void Debug(string message) => Log.Debug(message);
    }
}
