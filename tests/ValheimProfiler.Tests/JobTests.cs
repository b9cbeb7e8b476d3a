/*
 * One test a job of the General Method Profiler, driven as a user drives it: key presses, clicks
 * and typing on the engine stand-in, with the plugin started by the Chainloader next to the test
 * mod, and the screen text, the config files and Harmony's patch state read back.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using TestMod;
using Xunit;

namespace ValheimProfiler.Tests
{
    public sealed class JobTests
    {
        /// <summary>
        /// Game writes this text as the config file before the plugin starts. Turning grouping by
        /// mod off gives each method its own table row, so Row and Cell can find lines such as
        /// "Jobs:Child()" without expanding a mod group first.
        /// </summary>
        private const string Flat = "[General Method Profiler]\nGroup by mod = False\n";

        /// <summary>
        /// Game.IsHooked takes this method and checks whether the profiler's Harmony ID is among
        /// the method's patch owners.
        /// </summary>
        private static MethodInfo Child => typeof(Jobs).GetMethod(nameof(Jobs.Child));

        [Fact]
        public void ToggleKeyShowsTheLauncherWhichOpensTheToolWithItsMethodList()
        {
            using Game game = new Game();
            // Two frames with no key pressed must leave the screen empty, because the tool draws
            // nothing until the F7 toggle key.
            game.Frames(2);
            Assert.Equal(string.Empty, game.Screen);
            UnityEngine.EngineDriver.PressKey(UnityEngine.KeyCode.F7);
            // One frame after the key press, the launcher lists the tool unchecked. Game.Click
            // then runs two frames, so the opened window is on screen.
            game.Frames(1);
            Assert.Contains("[ ] General Method Profiler", game.Screen);
            game.Click("General Method Profiler");
            Assert.Contains("=== General Method Profiler ===", game.Screen);
            // Only the test mod's assembly is counted. The profiler's own assembly is never
            // offered, as the DoesNotContain check in the next test confirms.
            Assert.Contains("List ready. Assemblies: 1.", game.Screen);
        }

        [Fact]
        public void MethodListShowsTheTestModAndRevealsUnavailableMethods()
        {
            using Game game = new Game();
            game.Open().Click("Methods to profile").Click("Expand all");
            Assert.Contains("Test Mod [TestMod]  (0/", game.Screen);
            Assert.Contains("Module: TestMod.dll", game.Screen);
            // Six is the number of public static methods on Jobs: Frame, Parent, Child, Recurse,
            // Thrower and Collector. Its static fields are not listed.
            Assert.Contains("TestMod.Jobs  (0/6)", game.Screen);
            Assert.Contains("[ ] Recurse(int)", game.Screen);
            Assert.DoesNotContain("ValheimProfiler", game.Screen);
            // Point.Twice is declared on a struct, so it stays hidden until unavailable methods
            // are shown. The iterator, the plugin's Update message and the Harmony Prefix, checked
            // after the toggle, are hidden the same way.
            Assert.DoesNotContain("Twice()", game.Screen);
            game.Click("Show unavailable").Click("Expand all");
            Assert.Contains("Twice() [unavailable]", game.Screen);
            Assert.Contains("Numbers() [unavailable]", game.Screen);
            Assert.Contains("Update() [unavailable]", game.Screen);
            Assert.Contains("Prefix() [unavailable]", game.Screen);
        }

        [Fact]
        public void AMethodWhoseSignatureCannotBeReadIsCountedAndTheOthersAreListed()
        {
            using Game game = new Game();
            game.Open();
            // Network.Send takes a parameter type from an assembly that is not deployed, so
            // reading its signature fails. That failure is counted as one method, logged, and
            // listed under skipped methods, and discovery of the remaining methods goes on.
            Assert.Contains("Methods: 1018. Available: 1007. Metadata failures: 0 assemblies, 0 classes, 1 methods.", game.Screen);
            Assert.Contains("Discovery: Metadata failures: 0 assemblies, 0 classes, 1 methods. Failures: 1.", game.Log);
            Assert.Contains("TestMod.Network::Send - Could not inspect method", game.Click("Skipped methods (1)").Screen);
        }

        [Fact]
        public void PickerFiltersChangeTheRowsAndAreSavedAfterTheDelay()
        {
            using Game game = new Game();
            // Game.Type runs two frames, so the filtered list is already drawn when the asserts
            // read it.
            game.Open().Click("Methods to profile").Type("Search:", "Recurse");
            Assert.Contains("[ ] Recurse(int)", game.Screen);
            Assert.DoesNotContain("Child()", game.Screen);
            game.Type("Search:", string.Empty).Click("Expand all");
            Assert.Contains("[ ] Child()", game.Screen);
            // Collapse all hides the method rows. Expand all brings them back before Selected only
            // is tested, so when Child() disappears it is the filter's doing, since nothing is
            // selected yet.
            game.Click("Collapse all");
            Assert.DoesNotContain("Child()", game.Screen);
            game.Click("Expand all");
            game.Click("Selected only");
            Assert.DoesNotContain("Child()", game.Screen);
            // Filters reach the config only after a delay. Running 0.9 seconds of real frames lets
            // that save happen before the file is read.
            game.Type("Search:", "Twice").Wait(0.9);
            Assert.Contains("Selection search = Twice", game.Config);
            Assert.Contains("Selected only = True", game.Config);
        }

        [Fact]
        public void SelectingFollowsToggleContainerAndBulkButtons()
        {
            using Game game = new Game();
            // The "TestMod.Jobs::" search narrows the list to the six Jobs methods, so Enable
            // visible selects exactly those six.
            game.Open().Click("Methods to profile").Type("Search:", Game.JobsSearch).Click("Enable visible");
            Assert.Contains("Selected: 6", game.Screen);
            // Clicking a method row toggles it, taking the count from 6 to 5, and marks the
            // selection as changed until it is applied.
            game.Click("Child()");
            Assert.Contains("Selected: 5", game.Screen);
            Assert.Contains("Selection has changed", game.Screen);
            // Clicking the partly selected class row selects all of its methods again, back to 6.
            game.Click("TestMod.Jobs");
            Assert.Contains("Selected: 6", game.Screen);
            // Disable visible clears only the rows the search shows, so with "Recurse" just one
            // method goes, 6 to 5. Disable all then clears the rest whatever the search.
            game.Type("Search:", "Recurse").Click("Disable visible");
            Assert.Contains("Selected: 5", game.Screen);
            game.Click("Disable all");
            Assert.Contains("Selected: 0", game.Screen);
        }

        [Fact]
        public void ApplySavesTheSelectionForTheNextStartAndRestartsProfiling()
        {
            using Game game = new Game();
            game.Open().Select(Game.JobsSearch);
            // Apply writes one "+ " line per selected method: Game.JobsKey followed by the
            // method's signature, the same form the later tests feed to the Game constructor. So
            // six lines carry the Jobs key.
            Assert.Equal(6, File.ReadAllLines(game.SelectionPath).Count(line => line.StartsWith("+ " + Game.JobsKey)));
            // Restart quits and starts the plugin again in the same game root, so the selection
            // can only come back from the file.
            game.Restart();
            game.Open().Click("Methods to profile");
            Assert.Contains("Selected: 6", game.Screen);
            game.StartProfiling().RunJobs(5);
            Assert.Contains("Jobs:Child()", game.Click("Expand all").Screen);
            // Deselecting Child and applying while profiling reinstalls the hooks. Until waits for
            // the state to return to ON before the counts are read.
            game.Click("Methods to profile").Type("Search:", "Child").Click("Child()").Click("Apply selection").Until("Profiling: ON");
            Assert.Contains("Selected: 5. Instrumented: 5.", game.Screen);
            // Child must have lost the profiler's Harmony patch, and the table is expected to be
            // empty right after the apply.
            Assert.False(Game.IsHooked(Child));
            Assert.Contains("No matching samples.", game.Click("Profiler").Screen);
        }

        [Fact]
        public void StartInstallsTheSelectionAndCancelRollsBackAGradualStart()
        {
            using Game game = new Game(Flat);
            // Three frames of jobs supply the samples. All six selected methods must be
            // instrumented, with nothing skipped or failed.
            game.Open().Select(Game.JobsSearch).StartProfiling().RunJobs(3);
            Assert.Contains("Selected: 6. Instrumented: 6. Safety skipped: 0. Installation failures: 0.", game.Screen);
            Assert.Contains("Jobs:Child()", game.Screen);
            Assert.Contains("Jobs:Recurse(int)", game.Screen);
            // Pausing first means the next Start begins a fresh install rather than acting on a
            // running session.
            game.Click("Pause profiling").Until("Profiling: PAUSED");

            game.Click("Methods to profile").Click("Disable all").Type("Search:", "TestMod.Volume::").Click("Enable visible");
            UnityEngine.EngineDriver.Click("Start profiling");
            game.Frames(1);
            UnityEngine.EngineDriver.Click("Cancel start");
            game.Frames(1);
            // Right after the cancel the screen still reports installing. The rollback completes
            // over later frames, which Until waits for.
            Assert.Contains("Installing: ", game.Screen);
            game.Until("Instrumentation rollback completed.");
            // Once the rollback has finished, no public static method declared on Volume may keep
            // a profiler patch.
            Assert.DoesNotContain(typeof(Volume).GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly), Game.IsHooked);

            // Recurse(int) comes first in the plan: a reset while the start goes on keeps its stat.
            game.Type("Search:", Game.JobsSearch).Click("Enable visible").Click("Profiler");
            UnityEngine.EngineDriver.Click("Start profiling");
            game.Frames(1);
            // Toggling this option resets statistics in the middle of the gradual install. One
            // frame later the install must still be under way.
            UnityEngine.EngineDriver.Click("Ignore gc allocations");
            Assert.Contains("Installing: ", game.Frames(1).Screen);
            game.Until("Profiling: ON").RunJobs(2);
            Assert.NotNull(game.Row("Jobs:Recurse(int)"));
        }

        [Fact]
        public void MaxOver60SecShowsSamplesRawMaxAndTheSpikeMark()
        {
            using Game game = new Game(Flat);
            game.Open().Select(Game.JobsSearch).StartProfiling();
            // Jobs are switched on directly, so ten frames run with Child at its default 2 ms
            // before the single slow frame.
            Jobs.Enabled = true;
            game.Frames(10);
            // Raising Child to 12 ms for the one frame that RunJobs runs gives 11 samples in all:
            // ten near 2 ms and one near 12 ms.
            Jobs.ChildMs = 12d;
            game.RunJobs(1);
            // Column 10 counts samples: 10 + 1 frames with one Child call each gives 11.
            Assert.Equal("11", game.Cell("Jobs:Child()", 10));
            // The max column carries a trailing "!" spike mark, which Number strips before
            // parsing.
            Assert.EndsWith("!", game.Cell("Jobs:Child()", 1));
            Assert.InRange(game.Number("Jobs:Child()", 1), 12d, 40d);
            // Column 2 must stay below the 12 ms spike, since ten of the eleven samples are near 2
            // ms.
            Assert.InRange(game.Number("Jobs:Child()", 2), 2d, 11d);
        }

        [Fact]
        public void FrameBudgetFollowsTargetFpsAndIgnoresInvalidTargets()
        {
            using Game game = new Game(Flat);
            game.Open().Select(Game.JobsSearch).StartProfiling();
            Jobs.Enabled = true;
            // Pausing freezes the figures, so the later change of target FPS is the only thing
            // that can move them. The short wait lets the table refresh.
            game.Frames(20).Click("Pause profiling").Until("Profiling: PAUSED").Click("Frame budget").Wait(0.2);
            double at60 = game.Number("Jobs:Child()", 1);
            double calls60 = game.Number("Jobs:Child()", 2);
            // At 120 FPS both columns must read half their 60 FPS values, within the tolerances
            // given.
            game.Type("Target FPS:", "120").Wait(0.2);
            Assert.Equal(at60 / 2d, game.Number("Jobs:Child()", 1), 0.0015);
            Assert.Equal(calls60 / 2d, game.Number("Jobs:Child()", 2), 0.015);
            Assert.Contains("Target FPS = 120", game.Config);
            // A zero target and a non-number are both rejected, and the config keeps 120.
            game.Type("Target FPS:", "0");
            Assert.Contains("{0}", game.Screen);
            game.Type("Target FPS:", "abc");
            Assert.Contains("Target FPS = 120", game.Config);
        }

        [Fact]
        public void HeaderClickSortsAndEachViewKeepsItsColumnAfterARestart()
        {
            using Game game = new Game(Flat);
            game.Open().Select(Game.JobsSearch).StartProfiling().RunJobs(5);
            // Each flat row has a Call tree button, so these lines are the table rows in display
            // order. By default Frame() comes first.
            string[] rows = game.Screen.Split('\n').Where(line => line.Contains("Call tree")).ToArray();
            Assert.Contains("Jobs:Frame()", rows[0]);
            // Sorting by samples puts Recurse first. Recurse(2) calls itself down to 0, which is
            // three calls per frame, so five frames give it 15 samples against 5 for each of the
            // other jobs.
            game.Click("samples").Wait(0.1);
            Assert.Contains("[samples ▼]", game.Screen);
            Assert.Contains("Jobs:Recurse(int)", game.Screen.Split('\n').First(line => line.Contains("Call tree")));
            // Each view keeps its own sort column: samples stays with Max over 60 sec, while avg
            // call is set in Frame budget.
            game.Click("Frame budget").Click("avg call");
            Assert.Contains("Max over 60 sec sort column = Samples", game.Config);
            Assert.Contains("Frame budget sort column = AvgCall", game.Config);
            game.Restart();
            game.Open();
            // After the restart the tool reopens on Frame budget, the view shown last, with its
            // saved column.
            Assert.Contains("[avg call ▼]", game.Screen);
            Assert.Contains("[samples ▼]", game.Click("Max over 60 sec").Screen);
        }

        [Fact]
        public void GroupByModSummarisesExpandsCollapsesAndSearchNarrows()
        {
            using Game game = new Game();
            // Without the Flat settings, grouping by mod is on, so the table starts with one
            // collapsed row per mod.
            game.Open().Select(Game.JobsSearch).StartProfiling().RunJobs(5);
            Assert.Contains("[▶] | [Test Mod]", game.Screen);
            // The group row has an extra expander column, so its column 11 matches a flat row's
            // sample column 10. Per frame, Frame, Parent, Child and Thrower run once each and
            // Recurse three times, which makes 7. Five frames therefore give 35, and Collector
            // does not run because Collect is off.
            Assert.Equal("35", game.Cell("[Test Mod]", 11));
            Assert.DoesNotContain("Jobs:Child()", game.Screen);
            game.Click("Test Mod").Wait(0.1);
            Assert.Contains("[▼] | [Test Mod]", game.Screen);
            Assert.Contains("Jobs:Child()", game.Screen);
            game.Click("Collapse all");
            Assert.DoesNotContain("Jobs:Child()", game.Screen);
            // The search keeps only matching methods, so Parent is hidden while Child shows.
            game.Click("Expand all").Type("Search:", "Child");
            Assert.Contains("Jobs:Child()", game.Screen);
            Assert.DoesNotContain("Jobs:Parent()", game.Screen);
        }
        [Fact]
        public void ExcludeNestedCallsAndIgnoreGcAllocationsResetAndChangeWhatIsMeasured()
        {
            using Game game = new Game(Flat);
            game.Open().Select(Game.JobsSearch).StartProfiling();
            // With Collect on, each frame also runs Collector, which spins 2 ms and then calls
            // GC.Collect.
            Jobs.Collect = true;
            game.RunJobs(5);
            // Column 3 of Parent includes its nested Child: 1 ms of its own spin plus 2 ms of
            // Child comes to about 3 ms, hence the lower bound of 2.9.
            Assert.InRange(game.Number("Jobs:Parent()", 3), 2.9d, 40d);
            // Collector is the only job that calls GC.Collect, and its column 11 must not be zero.
            Assert.NotEqual("0", game.Cell("Jobs:Collector()", 11));

            // Changing the mode resets statistics, so the table stays empty until the jobs run
            // again.
            game.Click("Exclude nested calls");
            Assert.Contains("Measured nested calls are excluded from method/context timings. Statistics reset.", game.Screen);
            Assert.Contains("No matching samples.", game.Screen);
            game.RunJobs(5);
            // With measured nested calls excluded, Parent keeps only its own 1 ms spin, so the
            // value must fall between 0.9 and 1.9.
            Assert.InRange(game.Number("Jobs:Parent()", 3), 0.9d, 1.9d);

            game.Click("Ignore gc allocations");
            Assert.Contains("No matching samples.", game.Screen);
            game.RunJobs(5);
            // With GC allocations ignored, Collector gets no row while Parent still does, so
            // profiling itself goes on.
            Assert.Null(game.Row("Jobs:Collector()"));
            Assert.NotNull(game.Row("Jobs:Parent()"));
            Assert.Contains("Ignore gc allocations = True", game.Config);
        }

        [Fact]
        public void GradualStartOffInstallsTheWholeSelectionInOneFrameAndIsSaved()
        {
            using Game game = new Game();
            // Gradual start is on by default. One click turns it off, and the setting is saved
            // without waiting.
            game.Open().Click("Gradual start");
            Assert.Contains("Instrumentation transitions run in one Unity frame.", game.Screen);
            Assert.Contains("Gradual start = False", game.Config);
            // Without gradual start, a single click and its two frames reach Profiling: ON, with
            // no Until needed.
            Assert.Contains("Profiling: ON", game.Select("TestMod.Volume::").Click("Start profiling").Screen);
        }

        [Fact]
        public void PauseRemovesTheHooksAndFreezesTheFigures()
        {
            using Game game = new Game(Flat);
            game.Open().Select(Game.JobsSearch).StartProfiling();
            Assert.True(Game.IsHooked(Child));
            Jobs.Enabled = true;
            // Until waits for the pause's removal checks, after which the hooks must be gone.
            game.Frames(20).Click("Pause profiling").Until("Removal checks passed").Click("Frame budget").Wait(0.2);
            Assert.Contains("Profiling: PAUSED", game.Screen);
            Assert.False(Game.IsHooked(Child));
            string frozen = game.Row("Jobs:Child()");
            Assert.NotNull(frozen);
            // Jobs stay enabled, yet 1.5 seconds of frames, longer than a table refresh, must
            // leave Child's row unchanged while paused.
            game.Wait(1.5);
            Assert.Equal(frozen, game.Row("Jobs:Child()"));
        }

        [Fact]
        public void ResetStatsEmptiesTheTableAndKeepsTheHooks()
        {
            using Game game = new Game(Flat);
            // Reset clears the table and the call contexts but keeps the instrumentation, so Child
            // is still hooked.
            game.Open().Select(Game.JobsSearch).StartProfiling().RunJobs(3).Click("Reset stats");
            Assert.Contains("Statistics and call contexts reset.", game.Screen);
            Assert.Contains("No matching samples.", game.Screen);
            Assert.True(Game.IsHooked(Child));
        }

        [Fact]
        public void CallTreeOpensAContextAndNavigates()
        {
            using Game game = new Game(Flat);
            // Collect is on so that Collector appears in the tree next to Thrower.
            Jobs.Collect = true;
            game.Open().Select(Game.JobsSearch).StartProfiling().RunJobs(3);
            string[] rows = game.Screen.Split('\n').Where(line => line.Contains("Call tree")).ToArray();
            // Call tree buttons are named by their 1-based position among the rows, so Child's row
            // index plus one opens its context.
            game.Click("Call tree#" + (System.Array.FindIndex(rows, row => row.Contains("Jobs:Child()")) + 1));
            Assert.Contains("=== General Method Profiler - Call tree ===", game.Screen);
            Assert.Contains("Root: #1 Test Mod | Jobs.Frame", game.Screen);
            // Child's context is node #3, under Frame and Parent, with Frame as root node #1.
            Assert.Contains("Current: #3 Test Mod | Jobs.Frame > Jobs.Parent > Jobs.Child", game.Screen);
            game.Click("Parent");
            Assert.Contains("Current: #2 Test Mod | Jobs.Frame > Jobs.Parent", game.Screen);
            // Inside Parent's context, Child ran once in each of the three frames, so its row
            // reads 3.
            Assert.Contains("\nJobs:Child() | 3 | ", game.Screen);
            game.Click("Root");
            Assert.Contains("Current is the root node shown above.", game.Screen);
            game.Click("Context / method");
            // Under the Context / method sort, Thrower must be listed before Collector.
            Assert.InRange(game.Screen.IndexOf("\nJobs:Thrower() | "), 0, game.Screen.IndexOf("\nJobs:Collector() | "));
            game.Click("Contexts of current method");
            // Child's only context has Frame() as its root, so the chooser offers Frame().
            Assert.Contains("Choose a context: Frame()", game.Screen);
            game.Click("Open");
            Assert.Contains("Root: #1 Test Mod | Jobs.Frame", game.Screen);
            // Sorting the chooser by calls is saved as the call tree's sort column.
            game.Click("Choose context").Click("calls (all)");
            Assert.Contains("Call tree sort column = Calls", game.Config);
        }

        [Fact]
        public void SkippedMethodsListsExcludedSelectionsAndFilters()
        {
            using Game game = new Game(null,
                "+ " + Game.JobsKey + "System.Int32 TestMod.Point::Twice()",
                "+ " + Game.JobsKey + "System.Collections.Generic.IEnumerable<System.Int32> TestMod.Sequences::Numbers()",
                "+ " + Game.JobsKey + "System.Void TestMod.Jobs::Child()");
            game.Open().StartProfiling();
            // Point.Twice and Sequences.Numbers come from the selection file but are excluded by
            // the safety rules, leaving only Child to instrument.
            Assert.Contains("Safety skipped: 2.", game.Screen);
            game.Click("Skipped methods (2)");
            Assert.Contains("System.Int32 TestMod.Point::Twice() - Declared on a value type", game.Screen);
            Assert.Contains("TestMod.Sequences::Numbers() - Async/iterator entry methods", game.Screen);
            // Both entries are safety skips, not failures, so Failures only leaves none. The
            // second click turns the filter off again.
            game.Click("Failures only");
            Assert.Contains("No entries match the filters.", game.Screen);
            // The lowercase "point" finds TestMod.Point::Twice and not Numbers.
            game.Click("Failures only").Type("Search:", "point");
            Assert.Contains("Twice()", game.Screen);
            Assert.DoesNotContain("Numbers()", game.Screen);
            // Logging is off here, so neither the log line nor the installation report is written.
            // The logging test shows both appear once logging is enabled.
            Assert.DoesNotContain("Skipped 1:", game.Log);
            Assert.False(File.Exists(Path.Combine(game.ProfilerFolder, "GeneralMethodProfiler.Installation.report.txt")));
        }

        [Fact]
        public void HelpTabShowsItsSections()
        {
            using Game game = new Game();
            game.Open().Click("Help");
            // Each section title must stand on a line of its own.
            foreach (string section in new[] { "Purpose", "Selection", "Timing and sorting", "Call tree", "Bounds, lifecycle and safety" })
                Assert.Contains("\n" + section + "\n", game.Screen);
        }

        [Fact]
        public void CloseHidesTheWindowAndItsCallTree()
        {
            using Game game = new Game(Flat);
            game.Open().Select(Game.JobsSearch).StartProfiling().RunJobs(2).Click("Call tree");
            int main = game.Screen.IndexOf("=== General Method Profiler ===");
            // The call tree window is drawn after the main window, so its heading comes later in
            // the screen text.
            Assert.InRange(game.Screen.IndexOf("=== General Method Profiler - Call tree ==="), main + 1, int.MaxValue);
            game.Click("Close");
            Assert.DoesNotContain("=== General Method Profiler", game.Screen);
            // Closing hides both windows. The launcher still marks the tool active, because
            // profiling goes on.
            Assert.Contains("[ ] General Method Profiler | active", game.Screen);
        }

        [Fact]
        public void QuitRemovesEveryHookAndSavesTheFilters()
        {
            using Game game = new Game();
            game.Open().Select(Game.JobsSearch).StartProfiling().Click("Methods to profile").Type("Search:", "Recurse");
            // Quitting the engine directly shuts the plugin down: every Jobs method must lose its
            // hook, and the search is saved without the usual delay.
            UnityEngine.EngineDriver.Quit();
            Assert.DoesNotContain(typeof(Jobs).GetMethods(), Game.IsHooked);
            Assert.Contains("Selection search = Recurse", game.Config);
        }

        [Fact]
        public void LoggingWritesTheOperationReportAndKeepsThePreviousOne()
        {
            using Game game = new Game("[General]\nLogging enabled = true\n",
                "+ " + Game.JobsKey + "System.Int32 TestMod.Point::Twice()",
                "+ " + Game.JobsKey + "System.Void TestMod.Jobs::Child()");
            // With logging enabled, the skip reason goes both to the installation report and to
            // the log.
            game.Open().StartProfiling();
            string report = Path.Combine(game.ProfilerFolder, "GeneralMethodProfiler.Installation.report.txt");
            Assert.Contains("System.Int32 TestMod.Point::Twice() - Declared on a value type", File.ReadAllText(report));
            Assert.Contains("Skipped 1: Declared on a value type", game.Log);
            // A second start keeps the earlier report as the previous file.
            game.Click("Pause profiling").Until("Profiling: PAUSED").Click("Start profiling").Until("Profiling: ON");
            Assert.True(File.Exists(Path.Combine(game.ProfilerFolder, "GeneralMethodProfiler.Installation.report.previous.txt")));
        }
    }
}
