/*
 * The host of the profiler tools. It owns what the tools share (logger, configuration, windows,
 * theme and the one instrumentation safety guard), creates the tools, shows or hides the UI with
 * the toggle key, and draws a small launcher window that opens each tool's window.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using ValheimProfiler.Configuration;
using ValheimProfiler.Core;
using ValheimProfiler.Core.Profiling;
using ValheimProfiler.Tools.GeneralMethodProfiler;
using ValheimProfiler.UI;

namespace ValheimProfiler
{
    internal sealed class ValheimProfilerApp
    {
        private const int LauncherWindowId = 0x56500000;

        private readonly List<IProfilerTool> _tools = new List<IProfilerTool>();
        private Rect _launcherRect = new Rect(20f, 20f, 260f, 90f);
        private bool _uiVisible;

        internal ValheimProfilerApp(ManualLogSource logger, ValheimProfilerConfig config)
        {
            Logger = logger;
            Config = config;
            Windows = new WindowManager();
            Theme = new ThemeManager();
            InstrumentationSafety = new InstrumentationSafety(logger);
            _tools.Add(new GeneralMethodProfilerTool(this));
        }

        internal ManualLogSource Logger { get; }
        internal ValheimProfilerConfig Config { get; }
        internal WindowManager Windows { get; }
        internal ThemeManager Theme { get; }

        /// <summary>
        /// Shared by every tool, so one method is never instrumented by two of them.
        /// </summary>
        internal InstrumentationSafety InstrumentationSafety { get; }

        internal void ShowUi()
        {
            _uiVisible = true;
        }

        internal void Update()
        {
            if (Input.GetKeyDown(Config.ToggleUiKey.Value))
                _uiVisible = !_uiVisible;
            foreach (IProfilerTool tool in _tools)
                tool.Update();
        }

        internal void OnGUI()
        {
            if (!_uiVisible)
                return;
            _launcherRect = GUI.Window(LauncherWindowId, _launcherRect, DrawLauncher, "Profiler tools");
            Windows.Draw();
        }

        internal void Shutdown()
        {
            foreach (IProfilerTool tool in _tools)
                tool.Shutdown();
        }

        /// <summary>
        /// One toggle per tool, on while its window is visible; an active tool is marked beside it.
        /// </summary>
        private void DrawLauncher(int id)
        {
            foreach (IProfilerTool tool in _tools)
            {
                GUILayout.BeginHorizontal();
                bool visible = ProfilerGui.ToggleLayout(Theme, tool.IsWindowVisible, new GUIContent(tool.DisplayName), 190f, GUI.skin.label);
                if (visible != tool.IsWindowVisible)
                    tool.ToggleWindow();
                if (tool.IsActive)
                    GUILayout.Label("active", Theme.AccentLabelStyle);
                GUILayout.EndHorizontal();
            }
            GUI.DragWindow();
        }
    }
}
