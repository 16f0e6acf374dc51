/*
 * Supplies timestamps finer than DateTime.Now by pairing the performance counter with a wall-clock
 * reference taken in SyncDateTime. Now adds the scaled counter delta to that reference, and
 * GetTime reports seconds since the type was initialized. The static constructor must read the
 * frequency before its first SyncDateTime and GetTime calls. Without a frequency, Now falls back
 * to DateTime.Now and GetTime returns 0.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace ValteMex.PelvaRen.Common
{
    [System.Diagnostics.DebuggerStepThrough()]
    public static class HighResTime
    {
        static readonly bool HighResAvailable;

        [DllImport("kernel32.dll")]
        [SuppressUnmanagedCodeSecurity]
        static extern bool QueryPerformanceCounter(out long performanceCount);

        [DllImport("kernel32.dll")]
        [SuppressUnmanagedCodeSecurity]
        static extern bool QueryPerformanceFrequency(out long frequency);

        static readonly double BaseFrequency;

        static readonly double StartupTime;

        private static long _refDateTime;

        private static long _refTicks;

        private static double _factor;

        public static DateTime Now
        {
            get
            {
                if (HighResAvailable)
                {
                    QueryPerformanceCounter(out long currTicks);
                    return new DateTime(_refDateTime + (long)(_factor * (currTicks - _refTicks)));
                }
                return DateTime.Now;
            }
        }

        static HighResTime()
        {
            _factor = 1;
            if (QueryPerformanceFrequency(out long frequency))
            {
                BaseFrequency = frequency;
                // Converts counter ticks to DateTime ticks of 100 ns. At a frequency of 3,000,000
                // the factor is about 3.333, so 3,000,000 counter ticks add 10,000,000 ticks,
                // which is one second.
                _factor = TimeSpan.TicksPerSecond / BaseFrequency;
                HighResAvailable = true;
            }
            SyncDateTime();
            // StartupTime is still 0 here, so this stores the counter's own reading in seconds,
            // and every later GetTime call returns the time elapsed since this point.
            StartupTime = GetTime();
        }

        /// <summary>
        /// Elapsed time after startup
        /// </summary>
        /// <returns>Elapsed sec</returns>
        public static double GetTime()
        {
            if (HighResAvailable)
            {
                QueryPerformanceCounter(out long currTicks);
                return currTicks / BaseFrequency - StartupTime;
            }
            else
                return 0;
        }

        /// <summary>
        /// If DateTime.Now has changed, ReferenceTime must be synced and SyncDateTime() must be called
        /// </summary>
        public static void SyncDateTime()
        {
            QueryPerformanceCounter(out _refTicks);
            _refDateTime = DateTime.Now.Ticks;
        }
    }
}
