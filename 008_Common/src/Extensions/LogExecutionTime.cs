using System;
using System.Diagnostics;

namespace Common.Extensions
{
    /// <summary>
    /// Times an action, for log lines that report how long a step took.
    /// </summary>
    public static class LogExecutionTime
    {
        public static TimeSpan For(Action a)
        {
            var watch = Stopwatch.StartNew();
            a();
            return watch.Elapsed;
        }
    }
}
