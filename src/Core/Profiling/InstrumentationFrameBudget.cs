/*
 * The per-frame budget of a gradual instrumentation transition: 400 ms of Stopwatch time or 2560
 * backend attempts, whichever comes first. One attempt always runs, since a rebuild is indivisible.
 */
using System.Diagnostics;
using System.Reflection;

namespace ValheimProfiler.Core.Profiling
{
    internal static class InstrumentationFrameBudget
    {
        private const double MaxMilliseconds = 400d;
        private const int MaxAttempts = 2560;

        internal static bool IsExhausted(long startTimestamp, int attempted, bool gradual)
        {
            if (!gradual || attempted == 0)
                return false;
            return attempted >= MaxAttempts
                || (Stopwatch.GetTimestamp() - startTimestamp) * 1000d / Stopwatch.Frequency >= MaxMilliseconds;
        }

        internal static string MethodLabel(MethodBase method)
        {
            return (method.DeclaringType?.Name ?? "?") + "." + method.Name;
        }
    }
}
