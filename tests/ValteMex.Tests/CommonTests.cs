/*
 * Checks two things: an entry written through the shared LogProxy logger has reached a handler on
 * its LogWriter event by the time Flush returns, and HighResTime follows the wall clock and gives
 * a time value that grows over a short sleep.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ValteMex.PelvaRen.Common;
using Xunit;

namespace ValteMex.Tests
{
    public class CommonTests
    {
        [Fact]
        public void LogProxyWritesReachTheLogWriterAndHighResTimeGrows()
        {
            double first = HighResTime.GetTime();
            var received = new List<(object Message, LogType Severity)>();
            WriteToLog writer = (timeStamp, message, severity) => { lock (received) received.Add((message, severity)); };
            LogProxy.Logger.LogWriter += writer;
            try
            {
                DateTime before = DateTime.Now.AddSeconds(-1);
                LogProxy.Logger.Write(this, "common test entry", LogType.Warning);
                LogProxy.Logger.Flush();
                lock (received)
                    Assert.Contains(("common test entry", LogType.Warning), received);
                Assert.InRange(HighResTime.Now, before, DateTime.Now.AddSeconds(1));
            }
            finally
            {
                // The handler is detached in finally so that it does not outlive the test on the
                // shared logger.
                LogProxy.Logger.LogWriter -= writer;
            }
            Thread.Sleep(20);
            Assert.True(HighResTime.GetTime() > first);
        }
    }
}
