// Replaces the maker's library ExtractorUtility (Autodesk.ExtractorUtility): AppWatcher, the watchdog of long steps. A
// TimeBomb that is not stopped within its seconds raises OnTimeout(bomb), then ends the process with ErrorCodes.Timeout.
using System;
using System.Threading;
using log4net;

namespace Autodesk.ExtractorUtility
{
    public class TimeBomb
    {
        internal TimeBomb(string type, string desc)
        {
            Type = type;
            Desc = desc;
        }

        public string Type { get; }
        public string Desc { get; }
        internal Timer Timer;
        internal bool Stopped;
    }

    public class AppWatcher
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(AppWatcher));
        private static readonly AppWatcher instance = new AppWatcher();
        private readonly object sync = new object();

        private AppWatcher()
        {
        }

        public static AppWatcher GetInstance()
        {
            return instance;
        }

        public event Action<TimeBomb> OnTimeout;

        // Starts the countdown; seconds <= 0 means no limit (the bomb never goes off).
        public TimeBomb NewBomb(string type, int seconds, string desc)
        {
            var bomb = new TimeBomb(type, desc);
            if (seconds > 0)
            {
                bomb.Timer = new Timer(_ => Explode(bomb), null, TimeSpan.FromSeconds(seconds), Timeout.InfiniteTimeSpan);
            }
            log.DebugFormat("Time bomb {0} set to {1} s: {2}", type, seconds, desc);
            return bomb;
        }

        public void StopBomb(TimeBomb bomb)
        {
            if (bomb == null)
            {
                return;
            }
            lock (sync)
            {
                bomb.Stopped = true;
                bomb.Timer?.Dispose();
                bomb.Timer = null;
            }
        }

        private void Explode(TimeBomb bomb)
        {
            lock (sync)
            {
                if (bomb.Stopped)
                {
                    return;
                }
                bomb.Stopped = true;
            }
            log.ErrorFormat("Timeout {0}: {1}", bomb.Type, bomb.Desc);
            var handlers = OnTimeout;
            if (handlers != null)
            {
                foreach (Action<TimeBomb> handler in handlers.GetInvocationList())
                {
                    try
                    {
                        handler(bomb);
                    }
                    catch (Exception ex)
                    {
                        log.Error("OnTimeout handler failed", ex);
                    }
                }
            }
            Environment.Exit((int)ErrorCodes.Timeout);
        }
    }
}
