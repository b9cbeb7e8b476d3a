/*
 * The example host does the game's part: it sets the game root, starts the Chainloader with the
 * profiler plugin and a sample mod, and runs frames at about 60 a second while it reads commands,
 * one a line, from standard input or from the file named as its argument:
 *   press KEY | click TEXT | type LABEL TEXT | frames N | wait SECONDS | show | quit
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace ExampleHost
{
    internal static class Program
    {
        private const double FrameMs = 1000d / 60d;

        private static int Main(string[] args)
        {
            string root = Directory.GetCurrentDirectory();
            string script = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--root" && i + 1 < args.Length)
                    root = Path.GetFullPath(args[++i]);
                else
                    script = args[i];
            }
            Paths.GameRootPath = root;
            // The game's loader finds plugins by reflection; the profiler's plugin class is internal.
            Chainloader.Start(Type.GetType("ValheimProfiler.ValheimProfilerPlugin, ValheimProfiler", true), typeof(SampleMod.SampleModPlugin));

            BlockingCollection<string> commands = new BlockingCollection<string>();
            TextReader input = script == null ? Console.In : new StreamReader(script);
            Thread reader = new Thread(() =>
            {
                string line;
                while ((line = input.ReadLine()) != null)
                    commands.Add(line);
                commands.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();

            // Frames keep running between commands; commands that are waiting run first.
            while (!commands.IsCompleted)
            {
                if (commands.TryTake(out string command, 0))
                {
                    if (!Execute(command.Trim()))
                        break;
                }
                else
                    RunFrames(1);
            }
            EngineDriver.Quit();
            return 0;
        }

        /// <summary>
        /// Returns false for quit.
        /// </summary>
        private static bool Execute(string command)
        {
            int space = command.IndexOf(' ');
            string verb = space < 0 ? command : command.Substring(0, space);
            string rest = space < 0 ? string.Empty : command.Substring(space + 1).Trim();
            switch (verb)
            {
                case "":
                    break;
                case "press":
                    EngineDriver.PressKey(Enum.Parse<KeyCode>(rest, true));
                    break;
                case "click":
                    EngineDriver.Click(rest);
                    break;
                case "type":
                    int colon = rest.IndexOf(':');
                    if (colon < 0)
                        Console.WriteLine("type needs a label ending in ':'");
                    else
                        EngineDriver.Type(rest.Substring(0, colon + 1), rest.Substring(colon + 1).TrimStart());
                    break;
                case "frames":
                    RunFrames(int.Parse(rest, CultureInfo.InvariantCulture));
                    break;
                case "wait":
                    RunFrames((int)Math.Ceiling(double.Parse(rest, CultureInfo.InvariantCulture) * 60d));
                    break;
                case "show":
                    Console.WriteLine(EngineDriver.ScreenText);
                    break;
                case "quit":
                    return false;
                default:
                    Console.WriteLine("Unknown command: " + command);
                    break;
            }
            return true;
        }

        private static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                long start = Stopwatch.GetTimestamp();
                EngineDriver.RunFrame();
                double left = FrameMs - Stopwatch.GetElapsedTime(start).TotalMilliseconds;
                if (left > 0d)
                    Thread.Sleep(TimeSpan.FromMilliseconds(left));
            }
        }
    }
}
