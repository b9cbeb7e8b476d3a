/*
 * A sample mod for the example host. Its Update drives a few classes every frame: a method that
 * calls others, a recursive one, one that throws now and then and is caught by its caller, one
 * with a spike over 8 ms now and then, one that collects garbage inside a call of over 1 ms, a
 * struct method and an iterator, the last two of which the profiler excludes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace SampleMod
{
    [BepInPlugin("example.SampleMod", "Sample Mod", "1.0.0")]
    public sealed class SampleModPlugin : BaseUnityPlugin
    {
        private readonly World _world = new World();

        private void Update()
        {
            _world.Tick(Time.frameCount);
        }
    }

    public sealed class World
    {
        private readonly Pathfinder _pathfinder = new Pathfinder();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Tick(int frame)
        {
            _pathfinder.FindPath(frame);
            Terrain.CountTiles(4);
            try
            {
                Network.Receive(frame);
            }
            catch (InvalidOperationException)
            {
            }
            Weather.Simulate(frame);
            Storage.Compact(frame);
            Vector3i offset = new Vector3i(frame, 2);
            offset.Length();
            foreach (int wave in Waves(3))
                Work.Spin(0.01 * wave);
        }

        public IEnumerable<int> Waves(int count)
        {
            for (int i = 1; i <= count; i++)
                yield return i;
        }
    }

    public sealed class Pathfinder
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FindPath(int frame)
        {
            Explore(frame);
            Smooth();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Explore(int frame) => Work.Spin(0.3);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Smooth() => Work.Spin(0.1);
    }

    public static class Terrain
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int CountTiles(int depth)
        {
            Work.Spin(0.02);
            return depth <= 0 ? 1 : 1 + CountTiles(depth - 1);
        }
    }

    public static class Network
    {
        /// <summary>
        /// Throws every seventh frame.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Receive(int frame)
        {
            Work.Spin(0.05);
            if (frame % 7 == 0)
                throw new InvalidOperationException("Packet dropped.");
        }
    }

    public static class Weather
    {
        /// <summary>
        /// About 0.2 ms, with a 9 ms spike every 90th frame.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Simulate(int frame) => Work.Spin(frame % 90 == 0 ? 9.0 : 0.2);
    }

    public static class Storage
    {
        /// <summary>
        /// Every 150th frame it works 1.5 ms and collects garbage.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Compact(int frame)
        {
            if (frame % 150 != 0)
                return;
            Work.Spin(1.5);
            GC.Collect();
        }
    }

    public struct Vector3i
    {
        private readonly int _x;
        private readonly int _y;

        public Vector3i(int x, int y)
        {
            _x = x;
            _y = y;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public double Length() => Math.Sqrt((double)_x * _x + (double)_y * _y);
    }

    public static class Work
    {
        /// <summary>
        /// Busy-waits the given milliseconds, as real work would take them.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Spin(double milliseconds)
        {
            long end = Stopwatch.GetTimestamp() + (long)(milliseconds * Stopwatch.Frequency / 1000d);
            while (Stopwatch.GetTimestamp() < end)
            {
            }
        }
    }
}
