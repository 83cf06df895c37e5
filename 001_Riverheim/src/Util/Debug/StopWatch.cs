/*
 * Measures wall-clock time from construction until Dispose and hands the elapsed span to a
 * callback, which suits a using block. Each call to Dispose reports again, measured from
 * construction.
 */
using System;

namespace Riverheim.Util.Debug
{
    public class StopWatch : IDisposable
    {
        private readonly Action<TimeSpan> onCompleted;
        private readonly DateTime startTime;

        public StopWatch(Action<TimeSpan> onCompleted)
        {
            this.onCompleted = onCompleted;
            startTime = DateTime.Now;
        }

        public void Dispose()
        {
            onCompleted(DateTime.Now - startTime);
        }
    }
}
