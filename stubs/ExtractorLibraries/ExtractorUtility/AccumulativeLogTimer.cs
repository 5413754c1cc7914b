// Replaces the maker's library ExtractorUtility (Autodesk.ExtractorUtility.Log): AccumulativeLogTimer, a process-wide
// stopwatch for the time spent in a long step, logged on demand.
using System.Diagnostics;
using log4net;

namespace Autodesk.ExtractorUtility.Log
{
    // Runs from the first use (or the last Reset); Stop pauses it, Report logs the time accumulated so far, Reset clears it
    // and starts timing again.
    public static class AccumulativeLogTimer
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(AccumulativeLogTimer));
        private static readonly Stopwatch watch = Stopwatch.StartNew();
        private static readonly object sync = new object();

        public static void Reset()
        {
            lock (sync)
            {
                watch.Restart();
            }
        }

        public static void Stop()
        {
            lock (sync)
            {
                watch.Stop();
            }
        }

        public static void Report()
        {
            lock (sync)
            {
                log.InfoFormat("Accumulated time: {0:0.000} s ({1})", watch.Elapsed.TotalSeconds, watch.IsRunning ? "running" : "stopped");
            }
        }
    }
}
