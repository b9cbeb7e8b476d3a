/*
 * The shared rolling statistics engine. Samples arrive on the main thread and, when buffered, wait
 * until the analytics worker folds them into a ring of sixty one-second buckets; the drawing code
 * reads snapshots on the main thread, so one lock guards the whole state. Each bucket keeps its
 * count, GC count, three largest samples and a histogram with four log-spaced bins per octave
 * from 1 us, from which the approximate p95 and p99 are read. The last second's samples are also
 * kept one by one for the frame budget figures.
 */
using System;
using System.Collections.Generic;

namespace ValheimProfiler.Core.Profiling
{
    internal sealed class RollingProfilerStat
    {
        private const int WindowSeconds = 60;
        private const int BinsPerOctave = 4;
        private const int BinCount = 100;
        private const double FirstBinMs = 0.001;

        private struct Sample
        {
            internal double Milliseconds;
            internal float Time;
            internal bool Gc;
        }

        private sealed class Bucket
        {
            internal long Second;
            internal long Count;
            internal long GcCount;
            internal readonly double[] Maxima = new double[3];
            internal readonly Dictionary<int, long> BinCounts = new Dictionary<int, long>();
            internal readonly Dictionary<int, double> BinSums = new Dictionary<int, double>();
        }

        private readonly object _sync = new object();
        private readonly bool _buffered;
        private readonly List<Sample> _pending = new List<Sample>();
        private readonly Bucket[] _buckets = new Bucket[WindowSeconds];
        private readonly Queue<Sample> _lastSecond = new Queue<Sample>();
        private bool _workRequested;

        /// <summary>
        /// With buffered set, Add only buffers and the worker's pass folds; otherwise Add folds at
        /// once.
        /// </summary>
        internal RollingProfilerStat(bool buffered)
        {
            _buffered = buffered;
        }

        internal bool HasAnyAnalyticsData
        {
            get
            {
                lock (_sync)
                    return _pending.Count > 0 || _lastSecond.Count > 0 || Array.Exists(_buckets, bucket => bucket != null);
            }
        }

        /// <summary>
        /// Returns true only for the first sample since the last worker pass, so the caller queues
        /// the stat once per batch.
        /// </summary>
        internal bool Add(double milliseconds, int frame, float now, bool gcSample)
        {
            lock (_sync)
            {
                Sample sample = new Sample { Milliseconds = milliseconds, Time = now, Gc = gcSample };
                if (_buffered)
                    _pending.Add(sample);
                else
                    Fold(sample);
                if (_workRequested)
                    return false;
                _workRequested = true;
                return true;
            }
        }

        internal void ProcessBackgroundAnalytics(float now)
        {
            lock (_sync)
            {
                _workRequested = false;
                foreach (Sample sample in _pending)
                    Fold(sample);
                _pending.Clear();
                long oldest = OldestSecond(now);
                for (int i = 0; i < _buckets.Length; i++)
                {
                    if (_buckets[i] != null && _buckets[i].Second < oldest)
                        _buckets[i] = null;
                }
                while (_lastSecond.Count > 0 && _lastSecond.Peek().Time < now - 1f)
                    _lastSecond.Dequeue();
            }
        }

        internal void Reset()
        {
            lock (_sync)
            {
                _pending.Clear();
                Array.Clear(_buckets, 0, _buckets.Length);
                _lastSecond.Clear();
                _workRequested = false;
            }
        }

        internal RollingProfilerSnapshot GetSnapshot(int frame, float now)
        {
            lock (_sync)
                return new RollingProfilerSnapshot { MaxSnapshot = GetMaxSnapshot(now) };
        }

        /// <summary>
        /// Adds the last second's figures, divided by the target FPS, to the 60-second snapshot.
        /// </summary>
        internal RollingProfilerSnapshot GetFrameBudgetSnapshot(int frame, float now, int targetFps)
        {
            lock (_sync)
            {
                long calls = 0;
                double total = 0d;
                foreach (Sample sample in _lastSecond)
                {
                    if (sample.Time < now - 1f)
                        continue;
                    calls++;
                    total += sample.Milliseconds;
                }
                return new RollingProfilerSnapshot
                {
                    MaxSnapshot = GetMaxSnapshot(now),
                    Avg1sWindowCalls = calls,
                    Avg1sMsPerFrame = total / targetFps,
                    Avg1sCallsPerFrame = calls / (double)targetFps,
                    Avg1sAverageCallMs = calls > 0 ? total / calls : 0d
                };
            }
        }

        private static long OldestSecond(float now)
        {
            return (long)Math.Floor(now) - (WindowSeconds - 1);
        }

        /// <summary>
        /// A sample of 1 ms falls in bin 39, whose upper bound is 2^(40/4) us = 1.024 ms.
        /// </summary>
        private static int GetBin(double milliseconds)
        {
            if (milliseconds <= FirstBinMs)
                return 0;
            int bin = (int)Math.Floor(Math.Log(milliseconds / FirstBinMs, 2d) * BinsPerOctave);
            return Math.Min(BinCount - 1, Math.Max(0, bin));
        }

        private static double GetBinUpperBound(int bin)
        {
            return FirstBinMs * Math.Pow(2d, (bin + 1) / (double)BinsPerOctave);
        }

        private static void InsertMaximum(double[] maxima, double value)
        {
            for (int i = 0; i < maxima.Length; i++)
            {
                if (value <= maxima[i])
                    continue;
                Array.Copy(maxima, i, maxima, i + 1, maxima.Length - i - 1);
                maxima[i] = value;
                return;
            }
        }

        /// <summary>
        /// A sample older than its bucket's current second is dropped.
        /// </summary>
        private void Fold(Sample sample)
        {
            long second = (long)Math.Floor(sample.Time);
            int index = (int)(((second % WindowSeconds) + WindowSeconds) % WindowSeconds);
            Bucket bucket = _buckets[index];
            if (bucket != null && bucket.Second > second)
                return;
            if (bucket == null || bucket.Second != second)
                _buckets[index] = bucket = new Bucket { Second = second };
            bucket.Count++;
            if (sample.Gc)
                bucket.GcCount++;
            InsertMaximum(bucket.Maxima, sample.Milliseconds);
            int bin = GetBin(sample.Milliseconds);
            bucket.BinCounts.TryGetValue(bin, out long count);
            bucket.BinCounts[bin] = count + 1;
            bucket.BinSums.TryGetValue(bin, out double sum);
            bucket.BinSums[bin] = sum + sample.Milliseconds;
            _lastSecond.Enqueue(sample);
        }

        private RollingMaxSnapshot GetMaxSnapshot(float now)
        {
            long oldest = OldestSecond(now);
            long[] counts = new long[BinCount];
            double[] sums = new double[BinCount];
            double[] maxima = new double[3];
            RollingMaxSnapshot result = default;
            foreach (Bucket bucket in _buckets)
            {
                if (bucket == null || bucket.Second < oldest)
                    continue;
                result.WindowSampleCount += bucket.Count;
                result.GcSampleCount += bucket.GcCount;
                foreach (double maximum in bucket.Maxima)
                    InsertMaximum(maxima, maximum);
                foreach (KeyValuePair<int, long> pair in bucket.BinCounts)
                {
                    counts[pair.Key] += pair.Value;
                    sums[pair.Key] += bucket.BinSums[pair.Key];
                }
            }
            if (result.WindowSampleCount == 0)
                return result;
            result.RawMaxMs = maxima[0];
            result.SecondMaxMs = maxima[1];
            result.ThirdMaxMs = maxima[2];
            result.P95Ms = GetPercentile(counts, sums, result.WindowSampleCount * 0.95, maxima[0], out result.AboveP95Count, out result.AvgAboveP95Ms);
            result.P99Ms = GetPercentile(counts, sums, result.WindowSampleCount * 0.99, maxima[0], out result.AboveP99Count, out result.AvgAboveP99Ms);
            return result;
        }

        /// <summary>
        /// The upper bound of the bin in which the running count reaches the rank, never above the
        /// raw maximum, with the count and mean of the samples in the bins above it.
        /// </summary>
        private static double GetPercentile(long[] counts, double[] sums, double rank, double rawMax, out long aboveCount, out double aboveAverage)
        {
            long running = 0;
            int bin = 0;
            for (; bin < BinCount; bin++)
            {
                running += counts[bin];
                if (running >= rank)
                    break;
            }
            aboveCount = 0;
            double aboveSum = 0d;
            for (int i = bin + 1; i < BinCount; i++)
            {
                aboveCount += counts[i];
                aboveSum += sums[i];
            }
            aboveAverage = aboveCount > 0 ? aboveSum / aboveCount : 0d;
            return Math.Min(GetBinUpperBound(Math.Min(bin, BinCount - 1)), rawMax);
        }
    }
}
