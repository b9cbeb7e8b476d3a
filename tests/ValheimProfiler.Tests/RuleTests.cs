/*
 * The rules the jobs rest on: the rolling statistics, the timing hooks, the saved selection, the
 * safety guard, the instrumentation session, the sort columns read back and the saved windows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TestMod;
using UnityEngine;
using ValheimProfiler.Configuration;
using ValheimProfiler.Core.Profiling;
using ValheimProfiler.UI;
using Xunit;

namespace ValheimProfiler.Tests
{
    public abstract class Shapes
    {
        public abstract void Draw();

        public static void Generic<T>()
        {
        }

        public static void Spans(Span<int> values)
        {
        }

        public static void Overload(int value)
        {
        }

        public static void Overload(ref int value)
        {
        }

        public static void Overload(List<string> values)
        {
        }
    }

    public struct Amount
    {
        public static Amount operator +(Amount left, Amount right) => left;
    }

    public static class Target
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Work(int value) => value + 1;

        internal static void Prefix()
        {
        }

        internal static Exception Finalizer(Exception __exception) => __exception;
    }

    public sealed class RuleTests
    {
        private static RollingMaxSnapshot Max(RollingProfilerStat stat, float now) => stat.GetSnapshot(0, now).MaxSnapshot;

        [Fact]
        public void RollingStatisticsGiveMaximaPercentilesCountsAboveThemAndGcSamples()
        {
            // Ninety-seven 1 ms samples, two 5 ms samples and one 20 ms sample flagged true give
            // 100 samples. They stay out of the window figures until ProcessBackgroundAnalytics
            // runs, which is why the first read sees 0.
            RollingProfilerStat stat = new RollingProfilerStat(true);
            for (int i = 0; i < 97; i++)
                stat.Add(1.0, 1, 10f, false);
            stat.Add(5.0, 1, 10f, false);
            stat.Add(5.0, 1, 10f, false);
            stat.Add(20.0, 1, 10f, true);
            Assert.Equal(0, Max(stat, 10f).WindowSampleCount);

            stat.ProcessBackgroundAnalytics(10f);
            RollingMaxSnapshot max = Max(stat, 10f);
            Assert.Equal(100, max.WindowSampleCount);
            // The three largest of the 100 values are 20, 5 and 5. P95 sits just above 1 ms
            // because 97 samples are 1 ms. The samples above it are 5, 5 and 20, so the count is 3
            // and the average is 30 / 3 = 10.
            Assert.Equal((20.0, 5.0, 5.0), (max.RawMaxMs, max.SecondMaxMs, max.ThirdMaxMs));
            Assert.Equal(1.024, max.P95Ms, 3);
            Assert.Equal((3L, 10.0), (max.AboveP95Count, max.AvgAboveP95Ms));
            // P99 falls between 5 and 6 ms, so only the 20 ms sample lies above it, giving a count
            // of 1 with an average of 20. The single flagged sample is the one GC sample.
            Assert.InRange(max.P99Ms, 5.0, 6.0);
            Assert.Equal((1L, 20.0), (max.AboveP99Count, max.AvgAboveP99Ms));
            Assert.Equal(1, max.GcSampleCount);

            // Reset must leave no analytics at all, not just an empty window.
            stat.Reset();
            Assert.False(stat.HasAnyAnalyticsData);
        }

        [Fact]
        public void SingleSamplePercentilesNeverExceedTheRawMaximum()
        {
            // With one 3 ms sample, both percentiles equal that sample, so they never exceed the
            // raw maximum. A sample equal to P95 does not count as above it, so the above-P95
            // count is 0.
            RollingProfilerStat stat = new RollingProfilerStat(false);
            stat.Add(3.0, 1, 1f, false);
            RollingMaxSnapshot max = Max(stat, 1f);
            Assert.Equal((3.0, 3.0, 0L), (max.P95Ms, max.P99Ms, max.AboveP95Count));
        }

        [Fact]
        public void WindowExpiresAfterSixtySecondsAndOneSecondFiguresAreDividedByTargetFps()
        {
            // Ten 4 ms samples are added at 98.5 and thirty 2 ms samples at 99.5. For the
            // one-second span ending at 100, only the 99.5 batch counts.
            RollingProfilerStat stat = new RollingProfilerStat(true);
            for (int i = 0; i < 10; i++)
                stat.Add(4.0, 1, 98.5f, false);
            for (int i = 0; i < 30; i++)
                stat.Add(2.0, 2, 99.5f, false);
            stat.ProcessBackgroundAnalytics(100f);
            RollingProfilerSnapshot budget = stat.GetFrameBudgetSnapshot(2, 100f, 60);
            // Traced at 60 target FPS: 30 samples of 2 ms is 60 ms, and 60 / 60 gives 1.0 ms per
            // frame. 30 / 60 gives 0.5 calls per frame, and 60 ms / 30 gives 2.0 ms per call.
            Assert.Equal(30, budget.Avg1sWindowCalls);
            Assert.Equal(1.0, budget.Avg1sMsPerFrame, 6);
            Assert.Equal(0.5, budget.Avg1sCallsPerFrame, 6);
            Assert.Equal(2.0, budget.Avg1sAverageCallMs, 6);

            // At 157.5 all 40 samples are still in the window. After the pass at 158.2 the ten
            // samples from 98.5 are gone. The one-second figures read 0 because nothing was added
            // after 99.5.
            Assert.Equal(40, Max(stat, 157.5f).WindowSampleCount);
            stat.ProcessBackgroundAnalytics(158.2f);
            Assert.Equal(30, Max(stat, 158.2f).WindowSampleCount);
            Assert.Equal(0, stat.GetFrameBudgetSnapshot(2, 158.2f, 60).Avg1sWindowCalls);
            // By 160 the 99.5 batch is 60.5 s old, so nothing is left.
            stat.ProcessBackgroundAnalytics(160f);
            Assert.False(stat.HasAnyAnalyticsData);
        }

        [Fact]
        public void AddAsksForOneWorkerPassPerBatch()
        {
            // Add returns true only for the first sample since the last worker pass, so the caller
            // schedules one pass per batch rather than one per sample. The data counts as present
            // before any pass runs, and a pass re-arms the signal.
            RollingProfilerStat stat = new RollingProfilerStat(true);
            Assert.True(stat.Add(1.0, 1, 1f, false));
            Assert.False(stat.Add(1.0, 1, 1f, false));
            Assert.True(stat.HasAnyAnalyticsData);
            stat.ProcessBackgroundAnalytics(1f);
            Assert.True(stat.Add(1.0, 1, 1f, false));
        }

        [Fact]
        public void AggregateAddsCountsTakesTheLargestMaximaAndWeighsTheAverages()
        {
            // Counts add up: 10 + 20 = 30 samples, 1 + 2 = 3 GC samples, 1 + 3 = 4 above P95 and 1
            // + 0 = 1 above P99. The top three of the merged maxima {9, 4, 1, 6, 5, 2} are 9, 6
            // and 5.
            RollingMaxSnapshot first = new RollingMaxSnapshot { WindowSampleCount = 10, RawMaxMs = 9, SecondMaxMs = 4, ThirdMaxMs = 1, P95Ms = 2, P99Ms = 3, AboveP95Count = 1, AvgAboveP95Ms = 9, AboveP99Count = 1, AvgAboveP99Ms = 9, GcSampleCount = 1 };
            RollingMaxSnapshot second = new RollingMaxSnapshot { WindowSampleCount = 20, RawMaxMs = 6, SecondMaxMs = 5, ThirdMaxMs = 2, P95Ms = 4, P99Ms = 5, AboveP95Count = 3, AvgAboveP95Ms = 5, AboveP99Count = 0, GcSampleCount = 2 };
            RollingMaxSnapshot group = RollingMaxSnapshot.Aggregate(new[] { first, second });
            Assert.Equal((30L, 3L, 4L, 1L), (group.WindowSampleCount, group.GcSampleCount, group.AboveP95Count, group.AboveP99Count));
            Assert.Equal((9.0, 6.0, 5.0), (group.RawMaxMs, group.SecondMaxMs, group.ThirdMaxMs));
            // Percentiles take the larger of the two inputs. The averages are weighted by their
            // counts: (1 × 9 + 3 × 5) / 4 = 6 above P95, and (1 × 9 + 0) / 1 = 9 above P99.
            Assert.Equal((4.0, 5.0), (group.P95Ms, group.P99Ms));
            Assert.Equal((6.0, 9.0), (group.AvgAboveP95Ms, group.AvgAboveP99Ms));
        }

        [Fact]
        public void ThrowingMethodsLeaveTheStackPairedAndRecursionGivesAContextPerLevel()
        {
            using Game game = new Game("[General Method Profiler]\nGroup by mod = False\n");
            // Jobs.Throw is static, so it stays set for any later test that runs the same jobs.
            // After four runs the Thrower row still shows 4 calls, and the stack report shows no
            // mismatches, so a thrown exception does not leave an unpaired entry.
            game.Open().Select(Game.JobsSearch).StartProfiling();
            Jobs.Throw = true;
            game.RunJobs(4);
            Assert.Equal("4", game.Cell("Jobs:Thrower()", 10));
            string[] rows = game.Screen.Split('\n').Where(line => line.Contains("Call tree")).ToArray();
            // Screen lines carrying a Call tree button are collected, and the Recurse row's
            // position among them is made 1-based to pick which of the like-named buttons to
            // click.
            game.Click("Call tree#" + (Array.FindIndex(rows, row => row.Contains("Jobs:Recurse(int)")) + 1));
            Assert.Contains("Stack mismatches: 0 | Hook errors: 0", game.Screen);
            Assert.Contains("Choose a context: Recurse(int)", game.Screen);
            // Each recursion level appears as its own context with the full path from Jobs.Frame,
            // and each level is called 4 times.
            Assert.Contains("| Jobs.Frame > Jobs.Recurse | 4 |", game.Screen);
            Assert.Contains("| Jobs.Frame > Jobs.Recurse > Jobs.Recurse | 4 |", game.Screen);
            Assert.Contains("| Jobs.Frame > Jobs.Recurse > Jobs.Recurse > Jobs.Recurse | 4 |", game.Screen);
        }

        [Fact]
        public void DepthAndNodeCapsCountTheirOmissions()
        {
            using Game game = new Game("[General Method Profiler]\nMax call tree nodes = 3\nMax call depth = 2\n");
            // With caps of 3 nodes and depth 2, two runs fill every node slot. The header reports
            // 2 omitted paths and 6 depth omissions instead of dropping them silently.
            game.Open().Select(Game.JobsSearch).StartProfiling().RunJobs(2);
            Assert.Contains("Nodes: 3/3 | Paths omitted: 2 | Depth omissions: 6 |", game.Screen);
        }

        [Fact]
        public void SavedSelectionLetsTheLaterLineWinAndKeepsAbsentKeys()
        {
            using Game game = new Game(null,
                "+ " + Game.JobsKey + "System.Void TestMod.Jobs::Child()",
                "- " + Game.JobsKey + "System.Void TestMod.Jobs::Child()",
                "- " + Game.JobsKey + "System.Void TestMod.Jobs::Parent()",
                "+ " + Game.JobsKey + "System.Void TestMod.Jobs::Parent()",
                "+ absent.Mod|Absent|Absent.dll|System.Void Absent::Gone()");
            // For one key the later line wins: Child is switched on and then off, and Parent is
            // switched off and then on, which leaves 1 selected.
            game.Open().Click("Methods to profile");
            Assert.Contains("Selected: 1", game.Screen);
            // Enable visible turns on every Jobs method matching the search, including Child.
            // Clicking Parent() then turns Parent off before the selection is saved.
            game.Type("Search:", Game.JobsSearch).Click("Enable visible").Click("Parent()").Click("Apply selection");
            // The absent mod's key is written back even though its method cannot be found. Parent
            // gets no + line.
            string[] saved = File.ReadAllLines(game.SelectionPath);
            Assert.Contains("+ absent.Mod|Absent|Absent.dll|System.Void Absent::Gone()", saved);
            Assert.Contains("+ " + Game.JobsKey + "System.Void TestMod.Jobs::Child()", saved);
            Assert.DoesNotContain("+ " + Game.JobsKey + "System.Void TestMod.Jobs::Parent()", saved);
        }

        [Fact]
        public void SortColumnOfAnotherViewOrAnUnknownNameFallsBack()
        {
            using Game game = new Game("[General Method Profiler]\nView = FrameBudget\nFrame budget sort column = RawMax\nMax over 60 sec sort column = Nonsense\n");
            game.Open();
            // RawMax belongs to another view, so the frame budget view falls back to ms per frame.
            // The unknown name Nonsense falls back to 3rd max in the 60-second view.
            Assert.Contains("[ms per frame ▼]", game.Screen);
            Assert.Contains("[3rd max ▼]", game.Click("Max over 60 sec").Screen);
        }

        [Fact]
        public void EachUnsupportedMethodGetsItsReason()
        {
            // Each fixture hits one rule: an abstract method, an open generic, an operator on a
            // struct and a Span parameter. A library method and the profiler's own Release both
            // get the same Declared in profiler reason. A null result means Work may be
            // instrumented.
            Assert.StartsWith("No method body", InstrumentationSafety.GetUnsupportedReason(typeof(Shapes).GetMethod(nameof(Shapes.Draw))));
            Assert.StartsWith("Open generic", InstrumentationSafety.GetUnsupportedReason(typeof(Shapes).GetMethod(nameof(Shapes.Generic))));
            Assert.StartsWith("Declared on a value type", InstrumentationSafety.GetUnsupportedReason(typeof(Amount).GetMethod("op_Addition")));
            Assert.StartsWith("Unsupported signature", InstrumentationSafety.GetUnsupportedReason(typeof(Shapes).GetMethod(nameof(Shapes.Spans))));
            Assert.StartsWith("Declared in profiler", InstrumentationSafety.GetUnsupportedReason(typeof(List<int>).GetMethod("Clear")));
            Assert.StartsWith("Declared in profiler", InstrumentationSafety.GetUnsupportedReason(typeof(InstrumentationSafety).GetMethod("Release", BindingFlags.Instance | BindingFlags.NonPublic)));
            Assert.Null(InstrumentationSafety.GetUnsupportedReason(typeof(Target).GetMethod(nameof(Target.Work))));
        }

        [Fact]
        public void OverloadsHaveDistinctSignaturesAndReadableNames()
        {
            // Signatures give the return type, the full declaring type, ::, and then parameter
            // types, with & for by-ref and angle brackets for generic arguments, so the three
            // overloads stay distinct. GetTypeName gives the short C# spellings.
            MethodInfo[] overloads = typeof(Shapes).GetMethods().Where(method => method.Name == nameof(Shapes.Overload)).ToArray();
            Assert.Equal(
                new[] { "System.Void ValheimProfiler.Tests.Shapes::Overload(System.Int32)", "System.Void ValheimProfiler.Tests.Shapes::Overload(System.Int32&)", "System.Void ValheimProfiler.Tests.Shapes::Overload(System.Collections.Generic.List<System.String>)" },
                overloads.Select(InstrumentationSafety.GetSignature));
            Assert.Equal(new[] { "int", "ref int", "List<string>" }, overloads.Select(method => InstrumentationSafety.GetTypeName(method.GetParameters()[0].ParameterType)));
        }

        [Fact]
        public void ReservationIsRefusedToASecondOwnerAndFailedMethodsAreNotRetried()
        {
            // Reserving again under the same owner succeeds. A second owner is refused with a
            // reason that names the holder until that holder releases.
            InstrumentationSafety safety = new InstrumentationSafety(new ManualLogSource("Tests"));
            InstrumentationCatalog catalog = InstrumentationCatalog.Capture();
            MethodInfo work = typeof(Target).GetMethod(nameof(Target.Work));
            Assert.True(safety.TryReserve(work, "first", catalog, out _));
            Assert.True(safety.TryReserve(work, "first", catalog, out _));
            Assert.False(safety.TryReserve(work, "second", catalog, out string reason));
            Assert.Contains("first", reason);
            safety.Release(work, "first");
            Assert.True(safety.TryReserve(work, "second", catalog, out _));

            // A recorded failure blocks the method even for its current owner, and the reason
            // carries the failure text.
            safety.RecordFailure(work, "Installation failed");
            Assert.False(safety.TryReserve(work, "second", catalog, out reason));
            Assert.Contains("Installation failed", reason);
        }

        [Fact]
        public void SessionRemovesOnlyItsOwnPatchesAndItsAuditVerifiesTheRemoval()
        {
            // The config lives in a fresh temp folder. The session patches under the id
            // tests.session, while another Harmony id patches the same method afterwards.
            string folder = Path.Combine(Path.GetTempPath(), "profiler-session-" + Guid.NewGuid().ToString("N"));
            ValheimProfilerConfig config = new ValheimProfilerConfig(new ConfigFile(Path.Combine(folder, "settings.cfg")));
            InstrumentationLog log = new InstrumentationLog(new ManualLogSource("Tests"), config, "Tests");
            InstrumentationSafety safety = new InstrumentationSafety(new ManualLogSource("Tests"));
            InstrumentationReport report = new InstrumentationReport();
            InstrumentationSession session = new InstrumentationSession(new Harmony("tests.session"), safety, report, log);
            Harmony other = new Harmony("tests.other");
            MethodInfo work = typeof(Target).GetMethod(nameof(Target.Work));
            HarmonyMethod prefix = new HarmonyMethod(typeof(Target).GetMethod(nameof(Target.Prefix), BindingFlags.Static | BindingFlags.NonPublic));
            try
            {
                using (InstrumentationLog.Operation operation = log.BeginOperation("Installation"))
                    Assert.True(session.TryInstall(work, prefix, new HarmonyMethod(typeof(Target).GetMethod(nameof(Target.Finalizer), BindingFlags.Static | BindingFlags.NonPublic)), operation));
                other.Patch(work, prefix: prefix);
                Assert.True(session.HasPending);
                using (InstrumentationLog.Operation operation = log.BeginOperation("Removal"))
                {
                    // An audit taken while the session's patch is still installed is not verified,
                    // and it marks a restart as required.
                    Assert.False(session.AuditCleanup(operation, 0, 0).Verified);
                    Assert.True(safety.RestartRequired);
                    // RemoveAll touches only the session's one patch. The other owner's prefix
                    // survives, nothing is pending, and the report is emptied.
                    InstrumentationSession.CleanupResult cleanup = session.RemoveAll(operation);
                    Assert.True(cleanup.Verified);
                    Assert.StartsWith("Removal checks passed. Attempted: 1. Removed: 1. Still patched: 0.", cleanup.Summary);
                }
                Assert.Equal(new[] { "tests.other" }, Harmony.GetPatchInfo(work).Owners);
                Assert.False(session.HasPending);
                Assert.Equal(0, report.Count);
            }
            finally
            {
                // The other patch is removed here so that Work is left unpatched for later tests.
                // The test never creates the folder itself, so it is deleted only if present.
                other.UnpatchAll("tests.other");
                    if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void WindowOpensAtItsSavedPlaceNeverBelowItsMinimumAndSavesWhereItMoves()
        {
            string folder = Path.Combine(Path.GetTempPath(), "profiler-window-" + Guid.NewGuid().ToString("N"));
            string path = Path.Combine(folder, "settings.cfg");
            Directory.CreateDirectory(folder);
            // The saved position and size are written as text before the config is read.
            File.WriteAllText(path, "[Windows]\nGeneral Method Profiler position = 30, 40\nGeneral Method Profiler size = 500, 900\n");
            try
            {
                ValheimProfilerConfig config = new ValheimProfilerConfig(new ConfigFile(path));
                // The saved height of 900 is kept, while the saved width of 500 is raised to the
                // minimum of 760. The saved position replaces the default rect's position.
                ProfilerWindow saved = new ProfilerWindow("saved", "Saved", new Rect(1f, 2f, 3f, 4f), new Vector2(760f, 420f), true, false, _ => { }, config.GeneralMethodWindowPosition, config.GeneralMethodWindowSize);
                Assert.Equal((30f, 40f, 760f, 900f), (saved.Rect.x, saved.Rect.y, saved.Rect.width, saved.Rect.height));
                // With nothing saved under the call tree keys, the default rect is used, and its
                // height of 100 is raised to the minimum of 420.
                ProfilerWindow fresh = new ProfilerWindow("fresh", "Fresh", new Rect(5f, 6f, 800f, 100f), new Vector2(760f, 420f), true, false, _ => { }, config.GeneralCallTreeWindowPosition, config.GeneralCallTreeWindowSize);
                Assert.Equal((5f, 6f, 800f, 420f), (fresh.Rect.x, fresh.Rect.y, fresh.Rect.width, fresh.Rect.height));
                // Moved writes the new position and size to the settings file at once, which is
                // why reading the file back finds them.
                fresh.Moved(new Rect(70f, 80f, 900f, 600f));
                Assert.Contains("Call tree position = 70, 80", File.ReadAllText(path));
                Assert.Contains("Call tree size = 900, 600", File.ReadAllText(path));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
