/*
 * Sorts, aggregates and formats the rows of the profiler tables, and draws the top part of the
 * tool window. SortRows and SortGroups take their primary key from CurrentSortColumn and then
 * apply fixed tie-breakers. BuildSummary rolls a group's rows into one summary, and the Format
 * helpers clamp values and render them as text. DrawWindow runs each IMGUI pass in order: toolbar,
 * recovery banner, tab strip with the profiler controls, then the body of the selected tab.
 * Toggles either persist to config or go through setters, and call MarkViewDirty so the tables are
 * rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimProfiler.Core;
using ValheimProfiler.Core.Profiling;
using ValheimProfiler.UI;

namespace ValheimProfiler.Tools.GeneralMethodProfiler;

internal sealed partial class GeneralMethodProfilerTool
{
    /// <summary>
    /// Text columns sort ascending with case-insensitive comparison, and numeric columns sort
    /// descending so the costliest rows come first. Any unlisted column falls back to ThirdMax
    /// descending. The result is copied into a new list, so callers get a fixed snapshot rather
    /// than a lazy query.
    /// </summary>
    private List<FlatRowView> SortRows(IEnumerable<FlatRowView> rows)
    {
        IOrderedEnumerable<FlatRowView> primary = CurrentSortColumn switch
        {
            TableSortColumn.Mod => rows.OrderBy(row => GetModName(row.Entry), StringComparer.OrdinalIgnoreCase),
            TableSortColumn.AvgMsPerFrame => rows.OrderByDescending(row => row.Snapshot.Avg1sMsPerFrame),
            TableSortColumn.AvgCallsPerFrame => rows.OrderByDescending(row => row.Snapshot.Avg1sCallsPerFrame),
            TableSortColumn.AvgCall => rows.OrderByDescending(row => row.Snapshot.Avg1sAverageCallMs),
            TableSortColumn.RawMax => rows.OrderByDescending(row => row.Snapshot.MaxSnapshot.RawMaxMs),
            TableSortColumn.SecondMax => rows.OrderByDescending(row => row.Snapshot.MaxSnapshot.SecondMaxMs),
            TableSortColumn.ThirdMax => rows.OrderByDescending(row => row.Snapshot.MaxSnapshot.ThirdMaxMs),
            TableSortColumn.AboveP99 => rows.OrderByDescending(row => row.Snapshot.MaxSnapshot.AboveP99Count),
            TableSortColumn.AvgAboveP99 => rows.OrderByDescending(row => row.Snapshot.MaxSnapshot.AvgAboveP99Ms),
            TableSortColumn.P99 => rows.OrderByDescending(row => row.Snapshot.MaxSnapshot.P99Ms),
            TableSortColumn.AboveP95 => rows.OrderByDescending(row => row.Snapshot.MaxSnapshot.AboveP95Count),
            TableSortColumn.AvgAboveP95 => rows.OrderByDescending(row => row.Snapshot.MaxSnapshot.AvgAboveP95Ms),
            TableSortColumn.P95 => rows.OrderByDescending(row => row.Snapshot.MaxSnapshot.P95Ms),
            TableSortColumn.Samples => rows.OrderByDescending(row => row.Snapshot.MaxSnapshot.WindowSampleCount),
            TableSortColumn.GcSamples => rows.OrderByDescending(row => row.Snapshot.MaxSnapshot.GcSampleCount),
            TableSortColumn.Class => rows.OrderBy(row => GetClassName(row.Entry), StringComparer.OrdinalIgnoreCase),
            TableSortColumn.Method => rows.OrderBy(row => GetMethodDisplayName(row.Entry), StringComparer.OrdinalIgnoreCase),
            _ => rows.OrderByDescending(row => row.Snapshot.MaxSnapshot.ThirdMaxMs)
        };

        // Tie-breakers give rows with equal primary keys a fixed order: higher raw max first, then
        // group, type and display name, all ascending and case-insensitive.
        return primary
            .ThenByDescending(row => row.Snapshot.MaxSnapshot.RawMaxMs)
            .ThenBy(row => row.Entry.TypeEntry.GroupName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(row => row.Entry.TypeEntry.TypeName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(row => row.Entry.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Mirrors SortRows using each group's Summary instead of a row snapshot. For Class and Method,
    /// a group sorts by the alphabetically smallest name among its rows. The fallback column sorts
    /// by AggregateScore rather than ThirdMax.
    /// </summary>
    private List<GroupRowView> SortGroups(IEnumerable<GroupRowView> groups)
    {
        IOrderedEnumerable<GroupRowView> primary = CurrentSortColumn switch
        {
            TableSortColumn.Mod => groups.OrderBy(group => group.GroupName, StringComparer.OrdinalIgnoreCase),
            TableSortColumn.AvgMsPerFrame => groups.OrderByDescending(group => group.Summary.Avg1sMsPerFrame),
            TableSortColumn.AvgCallsPerFrame => groups.OrderByDescending(group => group.Summary.Avg1sCallsPerFrame),
            TableSortColumn.AvgCall => groups.OrderByDescending(group => group.Summary.Avg1sAverageCallMs),
            TableSortColumn.RawMax => groups.OrderByDescending(group => group.Summary.Max.RawMaxMs),
            TableSortColumn.SecondMax => groups.OrderByDescending(group => group.Summary.Max.SecondMaxMs),
            TableSortColumn.ThirdMax => groups.OrderByDescending(group => group.Summary.Max.ThirdMaxMs),
            TableSortColumn.AboveP99 => groups.OrderByDescending(group => group.Summary.Max.AboveP99Count),
            TableSortColumn.AvgAboveP99 => groups.OrderByDescending(group => group.Summary.Max.AvgAboveP99Ms),
            TableSortColumn.P99 => groups.OrderByDescending(group => group.Summary.Max.P99Ms),
            TableSortColumn.AboveP95 => groups.OrderByDescending(group => group.Summary.Max.AboveP95Count),
            TableSortColumn.AvgAboveP95 => groups.OrderByDescending(group => group.Summary.Max.AvgAboveP95Ms),
            TableSortColumn.P95 => groups.OrderByDescending(group => group.Summary.Max.P95Ms),
            TableSortColumn.Samples => groups.OrderByDescending(group => group.Summary.Max.WindowSampleCount),
            TableSortColumn.GcSamples => groups.OrderByDescending(group => group.Summary.Max.GcSampleCount),
            TableSortColumn.Class => groups.OrderBy(group => GetGroupMinText(group, row => GetClassName(row.Entry)), StringComparer.OrdinalIgnoreCase),
            TableSortColumn.Method => groups.OrderBy(group => GetGroupMinText(group, row => GetMethodDisplayName(row.Entry)), StringComparer.OrdinalIgnoreCase),
            _ => groups.OrderByDescending(group => group.AggregateScore)
        };

        // Groups that tie on the primary key are ordered by raw max descending, then by group
        // name.
        return primary
            .ThenByDescending(group => group.Summary.Max.RawMaxMs)
            .ThenBy(group => group.GroupName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Returns the smallest value that the selector yields over the group's rows, using ordinal
    /// case-insensitive comparison. For example, rows named "beta" and "Alpha" give "Alpha". A null
    /// group, null row list or empty list gives an empty string, which sorts first in ascending
    /// order.
    /// </summary>
    private static string GetGroupMinText(GroupRowView group, Func<FlatRowView, string> selector)
    {
        if (group?.Rows is null || group.Rows.Count == 0)
        {
            return string.Empty;
        }

        // A null selector result is treated as an empty string. Because an empty string compares
        // lowest, one unnamed row makes the group's minimum empty.
        string minimum = selector(group.Rows[0]) ?? string.Empty;
        for (int index = 1; index < group.Rows.Count; index++)
        {
            string value = selector(group.Rows[index]) ?? string.Empty;
            if (string.Compare(value, minimum, StringComparison.OrdinalIgnoreCase) < 0)
            {
                minimum = value;
            }
        }

        return minimum;
    }

    /// <summary>
    /// True exactly for the three columns that the sort switches above order ascending by text.
    /// </summary>
    private static bool IsTextSortColumn(TableSortColumn column)
    {
        return column is TableSortColumn.Mod or TableSortColumn.Class or TableSortColumn.Method;
    }

    /// <summary>
    /// Per-frame milliseconds and calls are summed across rows. The average call time is the ratio
    /// of those sums, weighted by calls, not the mean of each row's average. For example, rows of 2
    /// ms over 4 calls and 1 ms over 1 call give 3/5 = 0.6 ms, not (0.5 + 1.0)/2 = 0.75 ms. Zero
    /// total calls, including an empty list, yields 0 instead of dividing by zero.
    /// </summary>
    private static GroupSummary BuildSummary(List<FlatRowView> rows)
    {
        return new GroupSummary
        {
            Avg1sMsPerFrame = rows.Sum(row => row.Snapshot.Avg1sMsPerFrame),
            Avg1sCallsPerFrame = rows.Sum(row => row.Snapshot.Avg1sCallsPerFrame),
            Avg1sAverageCallMs = rows.Sum(row => row.Snapshot.Avg1sCallsPerFrame) > 0d
                ? rows.Sum(row => row.Snapshot.Avg1sMsPerFrame) / rows.Sum(row => row.Snapshot.Avg1sCallsPerFrame)
                : 0d,
            Max = RollingMaxSnapshot.Aggregate(rows.Select(row => row.Snapshot.MaxSnapshot))
        };
    }

    /// <summary>
    /// Zero and negative values print as "0.000". Values above MaxDisplayedMs are clamped and
    /// marked with a trailing "+", and everything else shows three decimals.
    /// </summary>
    private static string FormatMs(double value)
    {
        if (value <= 0d)
        {
            return "0.000";
        }

        if (value > MaxDisplayedMs)
        {
            return $"{MaxDisplayedMs:0.000}+";
        }

        return $"{value:0.000}";
    }

    /// <summary>
    /// Uses the same clamping rules as FormatMs, but prints whole counts.
    /// </summary>
    private static string FormatCount(long value)
    {
        if (value <= 0L)
        {
            return "0";
        }

        if (value > MaxDisplayedCount)
        {
            return $"{MaxDisplayedCount}+";
        }

        return value.ToString();
    }

    /// <summary>
    /// This double overload prints up to two decimals and drops trailing zeros: 2.5 prints as "2.5"
    /// and 3.0 as "3".
    /// </summary>
    private static string FormatCount(double value)
    {
        if (value <= 0d)
        {
            return "0";
        }

        if (value > MaxDisplayedCount)
        {
            return $"{MaxDisplayedCount}+";
        }

        return $"{value:0.##}";
    }

    /// <summary>
    /// Picks the unit from the size of the value. At 1 ms or more it shows ms with up to three
    /// decimals. From 0.001 ms it shows microseconds, so 0.0042 becomes "4.2 us". Below that it
    /// shows whole nanoseconds, so 0.0005 becomes "500 ns".
    /// </summary>
    private static string FormatAverageCall(double milliseconds)
    {
        if (milliseconds <= 0d)
        {
            return "0 ns";
        }

        if (milliseconds >= 1d)
        {
            return $"{milliseconds:0.###} ms";
        }

        if (milliseconds >= 0.001d)
        {
            return $"{milliseconds * 1000d:0.##} us";
        }

        return $"{milliseconds * 1000000d:0} ns";
    }

    private static string FormatRawMax(RollingMaxSnapshot max)
    {
        string value = FormatMs(max.RawMaxMs);
        // The "!" suffix marks a maximum that ShouldMarkRawMax treats as a spike.
        return ShouldMarkRawMax(max) ? value + "!" : value;
    }

    /// <summary>
    /// A raw max is flagged only when it is at least 8 ms and either stands far above the
    /// third-largest sample or coincides with GC samples. For example, raw 12 ms with third max 2.5
    /// ms is flagged because 2.5 × 4 = 10 ≤ 12. With third max 3.5 ms it is not, because 14 &gt;
    /// 12, unless GcSampleCount is above zero.
    /// </summary>
    private static bool ShouldMarkRawMax(RollingMaxSnapshot max)
    {
        // Requiring ThirdMaxMs above zero stops a zero third max from passing the ratio test
        // trivially, since 0 × 4 is 0. The sample count check makes sure three samples exist for a
        // third maximum.
        bool statisticalOutlier = max.RawMaxMs >= IsolatedRawMaxMinMs &&
                                  max.WindowSampleCount >= 3 &&
                                  max.ThirdMaxMs > 0.0 &&
                                  max.RawMaxMs >= max.ThirdMaxMs * IsolatedRawMaxMultiplier;
        bool gcAssociated = max.RawMaxMs >= IsolatedRawMaxMinMs && max.GcSampleCount > 0;
        return statisticalOutlier || gcAssociated;
    }

    /// <summary>
    /// EnsureStyles runs first so the styles used below exist. The content color is restored in
    /// finally, so an exception during layout cannot leave the theme's text color applied to later
    /// GUI drawing.
    /// </summary>
    private void DrawWindow(int id)
    {
        EnsureStyles();

        Color previousContentColor = GUI.contentColor;
        GUI.contentColor = _theme.TextColor;

        try
        {
            GUILayout.BeginVertical();

            DrawToolbar();
            _safetyReport.DrawRecoveryBanner(_app.InstrumentationSafety);
            GUILayout.Space(2f);
            GUILayout.BeginHorizontal();
            // When the tab changes, the method list is built only the first time Methods to
            // profile is opened without a ready list. Both the profiler view and the selection
            // rows are marked dirty so each rebuilds for the new tab.
            MainTab selectedTab = (MainTab)_safetyReport.DrawTabs((int)_mainTab, "Methods to profile", 520f, _app.InstrumentationSafety.RestartRequired);
            if (selectedTab != _mainTab)
            {
                _mainTab = selectedTab;
                if (_mainTab == MainTab.MethodsToProfile && !_listReady)
                {
                    RefreshMethodList();
                }

                MarkViewDirty();
                MarkSelectionRowsDirty();
            }
            // The profiler controls share the horizontal row with the tabs and appear only on the
            // Profiler tab.
            if (_mainTab == MainTab.Profiler)
            {
                DrawProfilerControls();
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(3f);

            // Any tab value other than the three listed draws the help tab.
            switch (_mainTab)
            {
                case MainTab.Profiler:
                    DrawProfilerTab();
                    break;
                case MainTab.MethodsToProfile:
                    DrawSelectionTab();
                    break;
                case MainTab.Safety:
                    _safetyReport.Draw(MainWindowHeight);
                    break;
                default:
                    DrawHelpTab();
                    break;
            }

            GUILayout.EndVertical();
        }
        finally
        {
            GUI.contentColor = previousContentColor;
        }
    }

    private void DrawToolbar()
    {
        GUILayout.BeginHorizontal();
        // Status priority: a required restart overrides any transition, transitions override the
        // running state, and PAUSED means profiling is off while statistics are frozen.
        string status = _app.InstrumentationSafety.RestartRequired ? "RECOVERY UNCERTAIN" : _instrumentationTransition == InstrumentationTransition.Installing ? "INSTALLING" : _instrumentationTransition == InstrumentationTransition.Removing ? "REMOVING" : _instrumentationTransition == InstrumentationTransition.RollingBack ? "ROLLING BACK" : _profilingActive ? "ON" : _statsFrozen ? "PAUSED" : "OFF";
        GUILayout.Label(new GUIContent("Profiling: " + status + " | " + _status, _status), _labelStyle, GUILayout.ExpandWidth(true));

        bool enabled = GUI.enabled;
        // The incoming GUI.enabled is kept and combined with each condition, so a disabled parent
        // state is never switched on here. It is restored before the Close button.
        GUI.enabled = enabled && !IsTransitioning;
        bool gradualChanged = ProfilerGui.ToggleLayout(_theme, _gradualProfilingStart, new GUIContent("Gradual start", "Spread Harmony install/remove work across frames using a 400 ms / 2560 operation budget. Disable to process the complete transition in one Unity frame (one long freeze)."), width: 115f, labelStyle: _labelStyle);
        if (gradualChanged != _gradualProfilingStart) SetGradualProfilingStart(gradualChanged);
        GUILayout.Space(6f);
        // While hooks are installing, Cancel start replaces the start/pause button. It stays
        // enabled even though a transition is in progress.
        if (_instrumentationTransition == InstrumentationTransition.Installing)
        {
            GUI.enabled = enabled;
            if (GUILayout.Button("Cancel start", GUILayout.Width(125f))) RequestCancelStart();
        }
        else
        {
            // Pause stays available while profiling is active even when a restart is required, but
            // Start is blocked in that state. The tooltip then shows the restart message.
            GUI.enabled = enabled && !IsTransitioning && (_profilingActive || !_app.InstrumentationSafety.RestartRequired);
        bool requestToggle = GUILayout.Button(new GUIContent(_profilingActive ? "Pause profiling" : "Start profiling", _app.InstrumentationSafety.RestartRequired ? _app.InstrumentationSafety.RestartMessage : "Install or remove this profiler's measurement hooks."), GUILayout.Width(125f));
            if (requestToggle) { if (_profilingActive) StopProfiling(); else StartProfiling(); }
        }
        GUI.enabled = enabled && !IsTransitioning;
        // Disabled during transitions. Only statistics are cleared, and installed hooks stay in
        // place.
        if (GUILayout.Button(new GUIContent("Reset stats", "Clear all method and context statistics. Active instrumentation remains installed."), GUILayout.Width(100f)))
        {
            ResetAllStats();
            _status = "Statistics and call contexts reset.";
        }
        // Close uses the outer enabled state, so the window can be hidden in the middle of a
        // transition.
        GUI.enabled = enabled;
        if (GUILayout.Button("Close", GUILayout.Width(70f)))
        {
            IsWindowVisible = false;
        }

        GUILayout.EndHorizontal();
        // The progress bar appears only while a transition is running.
        if (IsTransitioning) ProfilerGui.ProgressBar(_theme, TransitionProgress, TransitionProgressText, 22f);
        // Capture diagnostics appear only once any limit hit, stack mismatch or hook failure has
        // been counted.
        if (_treeLimitHits > 0L || _depthLimitHits > 0L || _stackMismatches > 0L || _hookFailures > 0L)
        {
            DrawCaptureDiagnostics();
        }
    }

    /// <summary>
    /// Draws inside DrawWindow's horizontal tab row. Each control change updates local state and
    /// persists or applies it before the view is marked dirty.
    /// </summary>
    private void DrawProfilerControls()
    {
        GUILayout.Space(10f);
        Label("View:", GUILayout.Width(40f));
        ProfilerView selectedProfilerView = (ProfilerView)GUILayout.Toolbar(
            (int)_profilerView,
            new[] { "Frame budget", "Max over 60 sec" },
            GUILayout.Width(290f));

        if (selectedProfilerView != _profilerView)
        {
            _profilerView = selectedProfilerView;
            // The frame budget view is stored as the literal "FrameBudget", and any other view is
            // stored under its enum name.
            _app.Config.GeneralMethodProfilerView.Value = _profilerView == ProfilerView.Avg1s
                ? "FrameBudget"
                : _profilerView.ToString();
            MarkViewDirty();
        }

        GUILayout.Space(10f);
        DrawTargetFpsField();

        GUILayout.Space(10f);
        bool groupByMod = ProfilerGui.ToggleLayout(_theme, _groupByMod, new GUIContent("Group by Mod", "Group methods by their owning BepInEx plugin assembly. Inclusive rows can overlap; group totals are not exclusive CPU cost."), width: 135f, labelStyle: _labelStyle);
        if (groupByMod != _groupByMod)
        {
            _groupByMod = groupByMod;
            _app.Config.GeneralMethodProfilerGroupByMod.Value = groupByMod;
            MarkViewDirty();
        }

        GUILayout.Space(6f);
        bool ignoreGcAllocations = ProfilerGui.ToggleLayout(_theme, _ignoreGcAllocations, new GUIContent("Ignore gc allocations", "Discard samples potentially contaminated by a GC collection in the current frame before any method or context statistics are updated. The heuristic does not attribute the collection to one method. Changing this option resets all statistics."), width: 165f, labelStyle: _labelStyle);
        // The GC and nested-call options go through their setters rather than direct assignment,
        // since their tooltips state that changing them resets all statistics.
        if (ignoreGcAllocations != _ignoreGcAllocations) SetIgnoreGcAllocations(ignoreGcAllocations);

        GUILayout.Space(6f);
        bool excludeNested = ProfilerGui.ToggleLayout(_theme, _excludeMeasuredNestedCalls, new GUIContent("Exclude nested calls", "Subtract nested calls measured by General Method Profiler and the profiler bookkeeping used to measure those nested calls from parent method/context timings. Unmeasured nested calls remain included. Changing this option resets all statistics."), width: 145f, labelStyle: _labelStyle);
        if (excludeNested != _excludeMeasuredNestedCalls) SetExcludeMeasuredNestedCalls(excludeNested);

        GUILayout.Space(10f);
        // The filter field is drawn last, at the right end of the control row.
        DrawProfilerFilter();
    }
}
