/*
 * Runs the plugin the way the game does: the BepInEx stand-in's Chainloader starts it next to the
 * test mod in a game root of its own, and the tests drive it through the engine stand-in's key
 * presses, clicks and typing and read its screen text and log.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using TestMod;
using UnityEngine;
using ValheimProfiler.Tools.GeneralMethodProfiler;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimProfiler.Tests
{
    internal sealed class Game : IDisposable
    {
        internal const string JobsSearch = "TestMod.Jobs::";
        internal const string JobsKey = "tests.TestMod|TestMod|TestMod.dll|";

        private readonly TextWriter _console = Console.Out;
        private readonly TextWriter _consoleErrors = Console.Error;
        private readonly StringWriter _log = new StringWriter();
        private readonly StringWriter _errors = new StringWriter();

        internal Game(string settings = null, params string[] selection)
        {
            Directory.CreateDirectory(ProfilerFolder);
            if (settings != null)
                File.WriteAllText(ConfigPath, settings);
            if (selection.Length > 0)
                File.WriteAllLines(SelectionPath, selection);
            Console.SetOut(_log);
            Console.SetError(_errors);
            Start();
        }

        internal string Root { get; } = Path.Combine(Path.GetTempPath(), "profiler-tests-" + Guid.NewGuid().ToString("N"));
        internal string ConfigPath => Path.Combine(Root, "BepInEx", "config", "welderel.ValheimProfiler.cfg");
        internal string ProfilerFolder => Path.Combine(Root, "BepInEx", "config", "welderel.ValheimProfiler");
        internal string SelectionPath => Path.Combine(ProfilerFolder, "GeneralMethodSelection.cfg");
        internal string Config => File.Exists(ConfigPath) ? File.ReadAllText(ConfigPath) : string.Empty;
        internal string Log => _log.ToString();
        internal string Screen => EngineDriver.ScreenText;

        internal void Restart()
        {
            EngineDriver.Quit();
            Start();
        }

        internal Game Frames(int count)
        {
            for (int i = 0; i < count; i++)
                Frame();
            return this;
        }

        /// <summary>
        /// The click is answered in the next frame; the one after shows its result.
        /// </summary>
        internal Game Click(string name)
        {
            EngineDriver.Click(name);
            return Frames(2);
        }

        internal Game Type(string label, string text)
        {
            EngineDriver.Type(label, text);
            return Frames(2);
        }

        internal Game Open()
        {
            EngineDriver.PressKey(KeyCode.F7);
            Frames(1);
            return Click("General Method Profiler");
        }

        /// <summary>
        /// Runs frames for the given real time, long enough for a worker pass or a table refresh.
        /// </summary>
        internal Game Wait(double seconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                Frame();
                Thread.Sleep(5);
            }
            return this;
        }

        internal Game Until(string text)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!Screen.Contains(text))
            {
                Assert.True(clock.Elapsed.TotalSeconds < 30, "Never shown: " + text + "\n" + Screen);
                Frame();
            }
            return this;
        }

        /// <summary>
        /// Selects the available methods that match the search and applies the selection.
        /// </summary>
        internal Game Select(string search)
        {
            Click("Methods to profile");
            Type("Search:", search);
            Click("Enable visible");
            return Click("Apply selection");
        }

        internal Game StartProfiling()
        {
            Click("Start profiling");
            Until("Profiling: ON");
            return Click("Profiler");
        }

        /// <summary>
        /// Runs the test mod's jobs for the given frames, then waits for the table to refresh.
        /// </summary>
        internal Game RunJobs(int frames)
        {
            Jobs.Enabled = true;
            Frames(frames);
            Jobs.Enabled = false;
            return Wait(1.2);
        }

        internal string Row(string text)
        {
            return Screen.Split(Environment.NewLine).FirstOrDefault(line => line.Contains(text));
        }

        internal string Cell(string rowText, int index)
        {
            string row = Row(rowText);
            Assert.True(row != null, "No row " + rowText + "\n" + Screen);
            return row.Split(" | ")[index];
        }

        internal double Number(string rowText, int index)
        {
            return double.Parse(Cell(rowText, index).TrimEnd('!', '+'), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The Harmony owners that patch a test mod method now.
        /// </summary>
        internal static bool IsHooked(System.Reflection.MethodBase method)
        {
            return HarmonyLib.Harmony.GetPatchInfo(method)?.Owners.Contains(GeneralMethodProfilerTool.HarmonyId) == true;
        }

        public void Dispose()
        {
            EngineDriver.Quit();
            Console.SetOut(_console);
            Console.SetError(_consoleErrors);
            Jobs.Enabled = false;
            Jobs.Throw = false;
            Jobs.Collect = false;
            Jobs.ChildMs = 2d;
            try
            {
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Fails the test when the pass threw or a queued click or typing matched nothing.
        /// </summary>
        private void Frame()
        {
            EngineDriver.RunFrame();
            Assert.True(_errors.ToString().Length == 0, _errors + "\n" + Screen);
        }

        private void Start()
        {
            Paths.GameRootPath = Root;
            Chainloader.Start(typeof(ValheimProfilerPlugin), typeof(TestModPlugin));
        }
    }
}
