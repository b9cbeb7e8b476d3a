/*
 * Binds every setting of the plugin from its BepInEx config file: the general switches, the frame
 * budget target, the General Method Profiler's views, filters and capture limits, and the position
 * and size of its two windows (a size of 0, 0 means none was saved yet).
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimProfiler.Configuration
{
    /// <summary>
    /// Each property is get-only and assigned once in the constructor, so every part of the plugin
    /// that reads a setting shares the same ConfigEntry object and sees a value changed through it.
    /// </summary>
    internal sealed class ValheimProfilerConfig
    {
        /// <summary>
        /// These are separate from the bound defaults, which are Vector2.zero. They differ by 60 on
        /// each axis, so a call tree window placed at its default sits 60 right of and 60 below a
        /// method window placed at its default.
        /// </summary>
        internal static readonly Vector2 DefaultGeneralMethodWindowPosition = new Vector2(60f, 60f);
        internal static readonly Vector2 DefaultGeneralCallTreeWindowPosition = new Vector2(120f, 120f);

        /// <summary>
        /// Every key sits under one of these sections or under the literal "Frame budget". BepInEx
        /// looks entries up by section and key, so renaming either one binds a fresh entry with its
        /// default and leaves the old stored value unread.
        /// </summary>
        private const string General = "General";
        private const string Method = "General Method Profiler";
        private const string Windows = "Windows";

        /// <summary>
        /// The type of each default fixes the entry's type. KeyCode, Vector2 and string entries
        /// therefore depend on BepInEx converting those types to and from the file's text.
        /// </summary>
        internal ValheimProfilerConfig(ConfigFile file)
        {
            ToggleUiKey = file.Bind(General, "Toggle UI key", KeyCode.F7, "Shows or hides the profiler UI.");
            LoggingEnabled = file.Bind(General, "Logging enabled", false, "Adds method failures and grouped skips to the log and writes a full report per operation.");
            // For example, at 60 the figures are 1000 ms / 60, about 16.7 ms per frame. The 1 to
            // 1000 range appears only in the description, because no acceptable-value range is
            // attached here and the stored value reaches readers as the file holds it.
            FrameBudgetTargetFps = file.Bind("Frame budget", "Target FPS", 60, "Frame budget figures divide the last second by this value (1 to 1000).");
            // Views and sort columns are stored as plain strings rather than enums, so any text in
            // the file is accepted at binding. Only the code that reads them decides what an
            // unknown value means.
            GeneralMethodProfilerView = file.Bind(Method, "View", "MaxOver60Sec", "FrameBudget or MaxOver60Sec.");
            GeneralMethodProfilerAvgSortColumn = file.Bind(Method, "Frame budget sort column", "AvgMsPerFrame", "Sort column of the Frame budget view.");
            GeneralMethodProfilerMaxSortColumn = file.Bind(Method, "Max over 60 sec sort column", "ThirdMax", "Sort column of the Max over 60 sec view.");
            GeneralMethodProfilerIgnoreGcAllocations = file.Bind(Method, "Ignore gc allocations", false, "Discard samples that coincide with a GC collection.");
            GeneralMethodProfilerExcludeMeasuredNestedCalls = file.Bind(Method, "Exclude nested calls", false, "Subtract measured nested calls from their parents.");
            GeneralMethodProfilerGradualProfilingStart = file.Bind(Method, "Gradual start", true, "Spread installation and removal across frames.");
            GeneralMethodProfilerGroupByMod = file.Bind(Method, "Group by mod", true, "Group the table by mod.");
            GeneralMethodSelectionSearch = file.Bind(Method, "Selection search", string.Empty, "Search of Methods to profile.");
            GeneralMethodProfilerSearch = file.Bind(Method, "Profiler search", string.Empty, "Search of the profiler table.");
            GeneralMethodSelectedOnly = file.Bind(Method, "Selected only", false, "Show only selected methods.");
            GeneralMethodShowUnavailable = file.Bind(Method, "Show unavailable", false, "Show excluded methods and their reasons.");
            GeneralMethodCallTreeSortColumn = file.Bind(Method, "Call tree sort column", "Inclusive", "Sort column of the call tree.");
            // The default limits are 20000 tree nodes and a call depth of 256. As with Target FPS,
            // the binding adds no range check.
            GeneralMethodMaxTreeNodes = file.Bind(Method, "Max call tree nodes", 20000, "Call contexts retained before new paths are omitted.");
            GeneralMethodMaxCallDepth = file.Bind(Method, "Max call depth", 256, "Nested measured calls deeper than this are omitted.");
            // A position of 0, 0 is both the default and a valid saved corner, so position alone
            // cannot show whether a window was saved. The size pair is the marker for that.
            GeneralMethodWindowPosition = file.Bind(Windows, "General Method Profiler position", Vector2.zero, "Saved window position.");
            GeneralMethodWindowSize = file.Bind(Windows, "General Method Profiler size", Vector2.zero, "Saved window size.");
            GeneralCallTreeWindowPosition = file.Bind(Windows, "Call tree position", Vector2.zero, "Saved window position.");
            GeneralCallTreeWindowSize = file.Bind(Windows, "Call tree size", Vector2.zero, "Saved window size.");
        }

        internal ConfigEntry<KeyCode> ToggleUiKey { get; }
        internal ConfigEntry<bool> LoggingEnabled { get; }
        internal ConfigEntry<int> FrameBudgetTargetFps { get; }
        internal ConfigEntry<string> GeneralMethodProfilerView { get; }
        internal ConfigEntry<string> GeneralMethodProfilerAvgSortColumn { get; }
        internal ConfigEntry<string> GeneralMethodProfilerMaxSortColumn { get; }
        internal ConfigEntry<bool> GeneralMethodProfilerIgnoreGcAllocations { get; }
        internal ConfigEntry<bool> GeneralMethodProfilerExcludeMeasuredNestedCalls { get; }
        internal ConfigEntry<bool> GeneralMethodProfilerGradualProfilingStart { get; }
        internal ConfigEntry<bool> GeneralMethodProfilerGroupByMod { get; }
        internal ConfigEntry<string> GeneralMethodSelectionSearch { get; }
        internal ConfigEntry<string> GeneralMethodProfilerSearch { get; }
        internal ConfigEntry<bool> GeneralMethodSelectedOnly { get; }
        internal ConfigEntry<bool> GeneralMethodShowUnavailable { get; }
        internal ConfigEntry<string> GeneralMethodCallTreeSortColumn { get; }
        internal ConfigEntry<int> GeneralMethodMaxTreeNodes { get; }
        internal ConfigEntry<int> GeneralMethodMaxCallDepth { get; }
        internal ConfigEntry<Vector2> GeneralMethodWindowPosition { get; }
        internal ConfigEntry<Vector2> GeneralMethodWindowSize { get; }
        internal ConfigEntry<Vector2> GeneralCallTreeWindowPosition { get; }
        internal ConfigEntry<Vector2> GeneralCallTreeWindowSize { get; }
    }
}
