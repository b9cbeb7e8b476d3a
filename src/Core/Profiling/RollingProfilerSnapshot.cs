/*
 * What a RollingProfilerStat shows at one moment: the 60-second figures (RollingMaxSnapshot) and,
 * for the Frame budget view, the last second's calls and time divided by the target FPS.
 */
using System.Collections.Generic;
using System.Linq;

namespace ValheimProfiler.Core.Profiling
{
    internal struct RollingProfilerSnapshot
    {
        internal RollingMaxSnapshot MaxSnapshot;
        internal long Avg1sWindowCalls;
        internal double Avg1sMsPerFrame;
        internal double Avg1sCallsPerFrame;
        internal double Avg1sAverageCallMs;
    }

    internal struct RollingMaxSnapshot
    {
        internal long WindowSampleCount;
        internal double RawMaxMs;
        internal double SecondMaxMs;
        internal double ThirdMaxMs;
        internal double P95Ms;
        internal double P99Ms;
        internal long AboveP95Count;
        internal double AvgAboveP95Ms;
        internal long AboveP99Count;
        internal double AvgAboveP99Ms;
        internal long GcSampleCount;

        /// <summary>
        /// One row for a mod's group: counts add up, the maxima are the three largest of all
        /// members' maxima, p95 and p99 the largest of the members', and the averages above them
        /// are weighted by their counts.
        /// </summary>
        internal static RollingMaxSnapshot Aggregate(IEnumerable<RollingMaxSnapshot> snapshots)
        {
            List<RollingMaxSnapshot> members = snapshots.ToList();
            RollingMaxSnapshot result = default;
            foreach (RollingMaxSnapshot member in members)
            {
                result.WindowSampleCount += member.WindowSampleCount;
                result.GcSampleCount += member.GcSampleCount;
                result.AboveP95Count += member.AboveP95Count;
                result.AboveP99Count += member.AboveP99Count;
                result.AvgAboveP95Ms += member.AvgAboveP95Ms * member.AboveP95Count;
                result.AvgAboveP99Ms += member.AvgAboveP99Ms * member.AboveP99Count;
                result.P95Ms = System.Math.Max(result.P95Ms, member.P95Ms);
                result.P99Ms = System.Math.Max(result.P99Ms, member.P99Ms);
            }
            result.AvgAboveP95Ms = result.AboveP95Count > 0 ? result.AvgAboveP95Ms / result.AboveP95Count : 0d;
            result.AvgAboveP99Ms = result.AboveP99Count > 0 ? result.AvgAboveP99Ms / result.AboveP99Count : 0d;
            double[] maxima = members.SelectMany(member => new[] { member.RawMaxMs, member.SecondMaxMs, member.ThirdMaxMs })
                .OrderByDescending(value => value).Concat(new double[3]).Take(3).ToArray();
            result.RawMaxMs = maxima[0];
            result.SecondMaxMs = maxima[1];
            result.ThirdMaxMs = maxima[2];
            return result;
        }
    }
}
