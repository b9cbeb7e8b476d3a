/*
 * The tests' plugin of test data. While Jobs.Enabled is set, its Update runs Jobs.Frame, whose
 * methods nest, recurse, throw and collect garbage at costs the tests know. A struct method, an
 * iterator, the plugin's Update message and a Harmony patch class's Prefix are methods the
 * profiler excludes. Network.Send takes a type of a soft dependency that is not deployed, so its
 * signature can't be read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;

namespace TestMod
{
    [BepInPlugin("tests.TestMod", "Test Mod", "1.0.0")]
    public sealed class TestModPlugin : BaseUnityPlugin
    {
        private void Update()
        {
            if (Jobs.Enabled)
                Jobs.Frame();
        }
    }

    public static class Jobs
    {
        public static bool Enabled;
        public static double ChildMs = 2d;
        public static bool Throw;
        public static bool Collect;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Frame()
        {
            Parent();
            Recurse(2);
            try
            {
                Thrower();
            }
            catch (InvalidOperationException)
            {
            }
            if (Collect)
                Collector();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Parent()
        {
            Busy.Spin(1d);
            Child();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Child() => Busy.Spin(ChildMs);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Recurse(int depth) => depth <= 0 ? 0 : 1 + Recurse(depth - 1);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Thrower()
        {
            if (Throw)
                throw new InvalidOperationException("Thrown by the test mod.");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Collector()
        {
            Busy.Spin(2d);
            GC.Collect();
        }
    }

    public static class Busy
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Spin(double milliseconds)
        {
            long end = Stopwatch.GetTimestamp() + (long)(milliseconds * Stopwatch.Frequency / 1000d);
            while (Stopwatch.GetTimestamp() < end)
            {
            }
        }
    }

    public struct Point
    {
        public int X;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int Twice() => X * 2;
    }

    public static class Sequences
    {
        public static IEnumerable<int> Numbers()
        {
            yield return 1;
        }
    }

    public static class Network
    {
        public static void Send(SoftDependency.Packet packet)
        {
        }
    }

    [HarmonyPatch(typeof(Jobs), nameof(Jobs.Thrower))]
    public static class ThrowerPatch
    {
        public static void Prefix()
        {
        }
    }
}
