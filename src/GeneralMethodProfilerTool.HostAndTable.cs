/*
 * Connects one profiler tool to the host app. It builds a Harmony instrumentation session,
 * restores persisted view settings, and registers a main table window and a call-tree window. It
 * then starts an analytics thread that reads the clock and frame values Update refreshes every
 * frame. Update also advances any staged instrumentation change and stops profiling when a restart
 * is required. The drawing code lays out a virtualized IMGUI table: a horizontally scrolled header
 * of sort buttons, then either flat rows or per-mod groups whose expanded state is read and
 * flipped under _lock. Header, group and data rows must emit their columns in the same order and
 * widths.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using ValheimProfiler.Configuration;
using ValheimProfiler.Core;
using ValheimProfiler.Core.Profiling;
using ValheimProfiler.UI;
namespace ValheimProfiler.Tools.GeneralMethodProfiler
{
    internal sealed partial class GeneralMethodProfilerTool : IProfilerTool
    {
        /// <summary>
        /// Explicit interface members forward to the tool's own members, so the host and the tool
        /// share one window state; IsActive reports whether profiling runs, not whether a window is
        /// open.
        /// </summary>
        string IProfilerTool.Id { get { return ToolId; } }
        string IProfilerTool.DisplayName { get { return DisplayTitle; } }
        bool IProfilerTool.IsWindowVisible { get { return IsWindowVisible; } }
        bool IProfilerTool.IsActive { get { return _profilingActive; } }
        void IProfilerTool.ShowWindow() { ShowWindow(); }
        void IProfilerTool.ToggleWindow() { ToggleWindow(); }
        void IProfilerTool.Update() { Update(); }
        void IProfilerTool.Shutdown() { Shutdown(); }
        internal GeneralMethodProfilerTool(ValheimProfilerApp app)
        {
            // Checked first because every later step reads logger, config, windows and safety
            // state from app.
            _app = app ?? throw new ArgumentNullException("app");
            _logger = app.Logger;
            _instrumentationLog = new InstrumentationLog(_logger, app.Config, DisplayTitle);
            _windows = app.Windows;
            _theme = app.Theme;
            _harmony = new Harmony(HarmonyId);
            // The session gets the same safety report and log as the tool, so install failures
            // appear in the report the tool shows.
            _instrumentation = new InstrumentationSession(_harmony,
                app.InstrumentationSafety, _safetyReport.Report,
                _instrumentationLog);
            _selectionPolicy = new SelectionPolicy(ProfilerPaths.GetConfigFilePath("GeneralMethodSelection.cfg"));
            // The constructing thread's id is kept as the main-thread id, which is compared
            // against later.
            _mainThreadId = Thread.CurrentThread.ManagedThreadId;
            var config = app.Config;
            // Each view keeps its own sort column; the persisted text is parsed for its view with
            // a fallback column (ms per frame for the one-second view, 3rd max for the 60-second
            // view).
            _avgSortColumn = ParseSortColumn(config.GeneralMethodProfilerAvgSortColumn.Value, ProfilerView.Avg1s, TableSortColumn.AvgMsPerFrame);
            _maxSortColumn = ParseSortColumn(config.GeneralMethodProfilerMaxSortColumn.Value, ProfilerView.MaxOver60Sec, TableSortColumn.ThirdMax);
            _ignoreGcAllocations = config.GeneralMethodProfilerIgnoreGcAllocations.Value;
            _excludeMeasuredNestedCalls = config.GeneralMethodProfilerExcludeMeasuredNestedCalls.Value;
            _gradualProfilingStart = config.GeneralMethodProfilerGradualProfilingStart.Value;
            // Clamped to at least 1 because the header describes values divided by Target FPS; a
            // configured 0 is shown as "1".
            _targetFpsText = Math.Max(1, config.FrameBudgetTargetFps.Value).ToString();
            _groupByMod = config.GeneralMethodProfilerGroupByMod.Value;
            // Both "Avg1s" and "FrameBudget" select the one-second view; any other text, including
            // empty, selects the 60-second maximum view.
            _profilerView = config.GeneralMethodProfilerView.Value == "Avg1s" || config.GeneralMethodProfilerView.Value == "FrameBudget" ? ProfilerView.Avg1s : ProfilerView.MaxOver60Sec;
            _search = config.GeneralMethodSelectionSearch.Value;
            _profilerSearch = config.GeneralMethodProfilerSearch.Value;
            _selectedOnly = config.GeneralMethodSelectedOnly.Value;
            _showUnavailable = config.GeneralMethodShowUnavailable.Value;
            TreeSortColumn persistedTreeSort;
            // Enum.TryParse accepts numeric strings that name no member, so IsDefined rejects
            // those; on any failure the field initializer (Inclusive) stays.
            if (Enum.TryParse(config.GeneralMethodCallTreeSortColumn.Value, true, out persistedTreeSort) && Enum.IsDefined(typeof(TreeSortColumn), persistedTreeSort))
                _treeSortColumn = persistedTreeSort;
            _maxTreeNodes = config.GeneralMethodMaxTreeNodes.Value;
            // The stack of invocation frames is allocated once, with its length fixed by the
            // configured maximum call depth.
            _callStack = new InvocationFrame[config.GeneralMethodMaxCallDepth.Value];
            var mainMinimumSize = new Vector2(760f, 420f);
            // The main window has a 760x420 minimum; the window manager chooses the default size
            // from the 650 hint and that minimum.
            var mainSize = _windows.GetDefaultToolWindowSize(650f, mainMinimumSize);
            // The position and size config entries are handed to the window so its placement is
            // restored and saved through config.
            _mainWindow = _windows.Register(new ProfilerWindow(
                "ValheimProfiler.GeneralMethodProfiler",
                DisplayTitle,
                new Rect(ValheimProfilerConfig.DefaultGeneralMethodWindowPosition,
                    mainSize),
                mainMinimumSize, true, false,
                DrawWindow, config.GeneralMethodWindowPosition,
                config.GeneralMethodWindowSize));
            var callTreeMinimumSize = new Vector2(800f, 520f);
            _callTreeWindow = _windows.Register(new ProfilerWindow(
                "ValheimProfiler.GeneralMethodProfiler.CallTree",
                "General Method Profiler - Call tree",
                new Rect(ValheimProfilerConfig.DefaultGeneralCallTreeWindowPosition,
                    _windows.GetDefaultToolWindowSize(650f, callTreeMinimumSize)),
                callTreeMinimumSize, true, false,
                DrawCallTreeWindow, config.GeneralCallTreeWindowPosition,
                config.GeneralCallTreeWindowSize));
            // The clock and GC baseline are seeded before the analytics thread starts, so the
            // thread's first reads see real values; _instance is published only after everything
            // is built.
            SetCurrentRealtime(UnityEngine.Time.realtimeSinceStartup);
            UpdateGcBaseline();
            _analyticsWakeEvent = new AutoResetEvent(false);
            StartAnalyticsThread();
            _instance = this;
        }

        /// <summary>
        /// Any nonzero _instrumentationTransition means a staged install or removal is still in
        /// progress.
        /// </summary>
        private bool IsTransitioning
        {
            get { return _instrumentationTransition != InstrumentationTransition.None; }
        }

        private string _transitionCurrentMethod = string.Empty;

        /// <summary>
        /// The time is stored in milliseconds and read with Volatile.Read so the analytics thread
        /// sees current values; for example, 12345 ms is returned as 12.345 s.
        /// </summary>
        private float CurrentRealtime
        {
            get { return Volatile.Read(ref _currentRealtimeMs) * 0.001f; }
        }

        private int FrameBudgetTargetFps
        {
            get { return Math.Max(1, _app.Config.FrameBudgetTargetFps.Value); }
        }

        /// <summary>
        /// While stats are frozen, the frame and time shown match the frozen snapshot instead of
        /// the live clock.
        /// </summary>
        private int DisplayFrame { get { return _statsFrozen ? _frozenFrame : _currentFrame; } }
        private float DisplayRealtime { get { return _statsFrozen ? _frozenRealtime : CurrentRealtime; } }
        private bool _treeViewDirty = true;
        private float MainWindowWidth { get { return _mainWindow.Rect.width; } }
        private float MainWindowHeight { get { return _mainWindow.Rect.height; } }
        /// <summary>
        /// Row heights follow the style's line height plus 4 px, with floors of 20 (22 for group
        /// rows); before styles exist, 16 is assumed, giving 20. A line height of 18 gives 22.
        /// </summary>
        private float CurrentRowHeight { get { return Mathf.Max(20f, (_labelStyle != null ? _labelStyle.lineHeight : 16f) + 4f); } }
        private float CurrentHeaderHeight { get { return Mathf.Max(20f, (_headerLabelStyle != null ? _headerLabelStyle.lineHeight : 16f) + 4f); } }
        private float CurrentGroupHeight { get { return Mathf.Max(22f, (_groupLabelStyle != null ? _groupLabelStyle.lineHeight : 16f) + 4f); } }

        /// <summary>
        /// Hiding the main window also hides the call tree; showing it does not reopen the call
        /// tree.
        /// </summary>
        internal bool IsWindowVisible
        {
            get { return _mainWindow.RequestedVisible; }
            set
            {
                _mainWindow.RequestedVisible = value;
                if (!value) _callTreeWindow.RequestedVisible = false;
            }
        }

        /// <summary>
        /// When the flip makes the window visible, ShowWindow also raises the UI, brings the window
        /// to front and loads the list if needed.
        /// </summary>
        internal void ToggleWindow()
        {
            IsWindowVisible = !IsWindowVisible;
            if (IsWindowVisible) ShowWindow();
        }

        internal void ShowWindow()
        {
            IsWindowVisible = true;
            _app.ShowUi();
            _windows.BringToFront(_mainWindow);
            // The method list is built lazily on the first show rather than in the constructor.
            if (!_listReady) RefreshMethodList();
        }

        /// <summary>
        /// The order is deliberate: a pending transition advances first, and a forced stop starts
        /// only when no transition is running; then the frame number, clock and GC baseline are
        /// refreshed for this frame.
        /// </summary>
        internal void Update()
        {
            if (IsTransitioning) ProcessInstrumentationTransitionSafely();
            if (_profilingActive && _app.InstrumentationSafety.RestartRequired
                && !IsTransitioning)
            {
                // Profiling is stopped on its own once the instrumentation safety layer demands a
                // restart, so no further patches stay active in that state.
                BeginStopProfiling(true, false);
            }
            _currentFrame = UnityEngine.Time.frameCount;
            SetCurrentRealtime(UnityEngine.Time.realtimeSinceStartup);
            UpdateGcBaseline();
            // Filter changes are saved only after _saveFiltersAt passes, so fast typing in the
            // search fields does not write config every frame.
            if (_filtersDirty && UnityEngine.Time.realtimeSinceStartup >= _saveFiltersAt) PersistFilters();
        }

        /// <summary>
        /// Runs the shutdown sequence in order: clear the static instance, abort any staged
        /// transition, then remove instrumentation synchronously. A failure is recorded in the
        /// report, marks a restart as required and is logged. The analytics thread is stopped and
        /// filters saved even when cleanup fails.
        /// </summary>
        internal void Shutdown()
        {
            if (ReferenceEquals(_instance, this)) _instance = null;
            try
            {
                AbortTransitionForSynchronousCleanup();
                StopProfilingInternal(false);
            }
            catch (Exception exception)
            {
                _safetyReport.Failure(null, "Shutdown cleanup interrupted", exception, true);
                _instrumentation.RequireRestart(null, "Shutdown cleanup did not complete.");
                _instrumentationLog.Failure("Shutdown cleanup interrupted", exception, true);
            }
            StopAnalyticsThread();
            PersistFilters();
            IsWindowVisible = false;
        }

        /// <summary>
        /// During drawing and height calculation, _groupExpanded is read and written inside this
        /// lock.
        /// </summary>
        private readonly object _lock = new object();
        private readonly List<MethodTypeEntry> _types = new List<MethodTypeEntry>();
        /// <summary>
        /// Entries are looked up by their string key with ordinal comparison.
        /// </summary>
        private readonly Dictionary<string, GeneralMethodEntry> _methodsByKey = new Dictionary<string, GeneralMethodEntry>(StringComparer.Ordinal);
        private readonly InstrumentationReportView _safetyReport = new InstrumentationReportView();
        /// <summary>
        /// Maps a runtime MethodBase to its entry.
        /// </summary>
        private readonly Dictionary<MethodBase, GeneralMethodEntry> _runtimeEntries = new Dictionary<MethodBase, GeneralMethodEntry>();
        private readonly List<GeneralMethodEntry> _measuredEntries = new List<GeneralMethodEntry>();
        private readonly HashSet<GeneralMethodEntry> _layoutSampledEntries = new HashSet<GeneralMethodEntry>();
        private readonly Dictionary<string, bool> _groupExpanded = new Dictionary<string, bool>(StringComparer.Ordinal);
        private readonly Dictionary<string, bool> _selectionGroupExpanded = new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// One call-tree root node is kept per measured entry.
        /// </summary>
        private readonly Dictionary<GeneralMethodEntry, CallNode> _roots = new Dictionary<GeneralMethodEntry, CallNode>();
        /// <summary>
        /// A static counter increments once per tool instance, so each instance gets a distinct,
        /// increasing generation.
        /// </summary>
        private long _generation = Interlocked.Increment(ref _sessionEpoch);
        private List<FlatRowView> _cachedFlatRows = new List<FlatRowView>();
        private List<GroupRowView> _cachedGroupedRows = new List<GroupRowView>();
        private readonly List<SelectionRow> _selectionRows = new List<SelectionRow>();
        private readonly object _analyticsQueueLock = new object();
        private readonly object _analyticsProcessingLock = new object();
        /// <summary>
        /// Stats waiting for analytics work go into this queue, and _queuedAnalyticsStats tracks
        /// membership so a stat is not queued twice.
        /// </summary>
        private readonly Queue<RollingProfilerStat> _dirtyAnalyticsQueue = new Queue<RollingProfilerStat>();
        private readonly HashSet<RollingProfilerStat> _queuedAnalyticsStats = new HashSet<RollingProfilerStat>();
        private readonly HashSet<RollingProfilerStat> _activeAnalyticsStats = new HashSet<RollingProfilerStat>();
        private float _selectionContentWidth = 1000f;
        private List<TreeNodeView> _treeContexts = new List<TreeNodeView>();
        private List<TreeNodeView> _treeChildren = new List<TreeNodeView>();
        private TreeSortColumn _treeSortColumn = TreeSortColumn.Inclusive;
        /// <summary>
        /// Call-tree column widths are fields rather than constants, so they can change at run
        /// time.
        /// </summary>
        private float _treeNameWidth = 440f;
        private float _treeNumberWidth = 102f;
        private float _treeOpenWidth = 72f;

        private string _search = string.Empty;
        private string _profilerSearch = string.Empty;
        private bool _selectionRowsDirty = true;
        /// <summary>
        /// Install and removal plans start as empty arrays, not null, so they can be iterated
        /// before any plan exists.
        /// </summary>
        private GeneralMethodEntry[] _installPlan = Array.Empty<GeneralMethodEntry>();
        private MethodBase[] _removalPlan = Array.Empty<MethodBase>();
        private bool _groupByMod = true;
        private bool _viewDirty = true;
        private MainTab _mainTab = MainTab.Profiler;
        private ProfilerView _profilerView = ProfilerView.MaxOver60Sec;
        private TableSortColumn _avgSortColumn = TableSortColumn.AvgMsPerFrame;
        private TableSortColumn _maxSortColumn = TableSortColumn.ThirdMax;
        /// <summary>
        /// The value -1 names no view, so the first render and layout always count as a view
        /// change.
        /// </summary>
        private ProfilerView _lastRenderedProfilerView = (ProfilerView)(-1);
        private bool _layoutMetricsDirty = true;
        private float _lastLayoutWindowWidth = -1f;
        private ProfilerView _lastLayoutProfilerView = (ProfilerView)(-1);

        private string _status = "Not loaded.";

        /// <summary>
        /// Width is the widest of the header text (with sort arrow) plus 16 px and each row's
        /// call-tree button, 4 px gap, name width and 16 px. It is rounded up and clamped. For
        /// example, a 70 px button and a 200 px name give 290. The styles must already exist.
        /// </summary>
        private float CalculateMethodColumnWidth(List<FlatRowView> rows)
        {
            float width = _headerLabelStyle.CalcSize(new GUIContent("Class:Method ▲")).x + 16f;
            foreach (FlatRowView row in rows)
                width = Mathf.Max(width, _drawCallTreeButtonWidth + CallTreeButtonGap + _labelStyle.CalcSize(new GUIContent(GetMethodDisplayName(row.Entry))).x + 16f);
            return Mathf.Clamp(Mathf.Ceil(width), MethodColumnMinWidth, MethodColumnMaxWidth);
        }

        /// <summary>
        /// In flat mode the cached list itself is returned, not a copy; in grouped mode only rows
        /// of expanded groups are collected, so collapsed rows do not widen columns.
        /// </summary>
        private List<FlatRowView> GetLayoutRows()
        {
            if (!_groupByMod) return _cachedFlatRows;
            List<FlatRowView> rows = new List<FlatRowView>();
            var groups = _cachedGroupedRows;
            for (int i = 0; i < groups.Count; i++)
            {
                bool expanded;
                if (_groupExpanded.TryGetValue(groups[i].GroupId, out expanded) && expanded)
                    rows.AddRange(groups[i].Rows);
            }
            return rows;
        }

        /// <summary>
        /// Only in the 60-second view are names longer than MaxGroupedModNameCharsOnMax60 cut to
        /// their first 49 characters plus an ellipsis; DrawGroupRow keeps the full name as the
        /// tooltip.
        /// </summary>
        private string GetGroupDisplayName(GroupRowView group)
        {
            string fullName = group.GroupName ?? "Unknown";
            return _profilerView == ProfilerView.MaxOver60Sec && fullName.Length > MaxGroupedModNameCharsOnMax60
                ? fullName.Substring(0, 49) + "…" : fullName;
        }

        /// <summary>
        /// Falls back from the group name to the assembly name and then to "Unknown"; a null entry
        /// yields "Unknown".
        /// </summary>
        private static string GetModName(GeneralMethodEntry entry)
        {
            return entry?.TypeEntry?.GroupName ?? entry?.TypeEntry?.AssemblyName ?? "Unknown";
        }

        private static string GetClassName(GeneralMethodEntry entry)
        {
            return entry?.TypeEntry?.TypeName ?? "Unknown";
        }

        private static string GetMethodDisplayName(GeneralMethodEntry entry)
        {
            return entry?.TableDisplayName ?? "Unknown:Unknown()";
        }

        /// <summary>
        /// The header is drawn inside a group whose x starts at minus the horizontal scroll, so it
        /// scrolls with the table body. The column order here must match DrawGroupRow, DrawDataRow
        /// and DrawMaxColumns.
        /// </summary>
        private void DrawTableHeader()
        {
            Rect r = GUILayoutUtility.GetRect(1f, CurrentHeaderHeight, GUILayout.ExpandWidth(true), GUILayout.Height(CurrentHeaderHeight));
            GUI.BeginGroup(r);
            try
            {
                float x = -_profilerScroll.x, y = 0f, h = r.height;
                // In grouped mode the first column heads the group rows, so the label shortens to
                // "Mod".
                DrawSortableHeaderCell(ref x, y, _drawModColumnWidth, h, _groupByMod ? "Mod" : "BepInEx mod", "BepInEx mod associated with the method. Grouped child rows do not repeat the mod name.\nClick to sort ascending by this text column.", TableSortColumn.Mod);
                if (_profilerView == ProfilerView.Avg1s)
                {
                    DrawSortableHeaderCell(ref x, y, _drawAvgTimeColumnWidth, h, "ms per frame", "Accepted measured time during the rolling one-second window divided by Target FPS. This estimates the method's contribution to one target frame even when the game's current FPS is different.\nClick to sort descending by this column.", TableSortColumn.AvgMsPerFrame);
                    DrawSortableHeaderCell(ref x, y, _drawAvgCountColumnWidth, h, "calls per frame", "Accepted calls during the rolling one-second window divided by Target FPS. Empty target frames are included in this fixed denominator.\nClick to sort descending by this column.", TableSortColumn.AvgCallsPerFrame);
                    DrawSortableHeaderCell(ref x, y, _drawAvgCallColumnWidth, h, "avg call", "Average duration of one accepted measured call during the rolling one-second window. Units automatically switch between ms, us and ns. This value does not depend on Target FPS.\nClick to sort descending by this column.", TableSortColumn.AvgCall);
                }
                else
                {
                    DrawSortableHeaderCell(ref x, y, _drawTimeColumnWidth, h, "raw max", "Slowest individual method invocation in the rolling 60-second window.\nA trailing ! marks an isolated spike or a high GC-associated sample.\nClick to sort descending by this column.", TableSortColumn.RawMax);
                    DrawSortableHeaderCell(ref x, y, _drawTimeColumnWidth, h, "2nd max", "Second-slowest individual method invocation in the rolling 60-second window.\nClick to sort descending by this column.", TableSortColumn.SecondMax);
                    DrawSortableHeaderCell(ref x, y, _drawTimeColumnWidth, h, "3rd max", "Third-slowest individual method invocation in the rolling 60-second window.\nClick to sort descending by this column.", TableSortColumn.ThirdMax);
                    DrawSortableHeaderCell(ref x, y, _drawCountColumnWidth, h, "> p99", "Number of samples above the approximate p99 histogram boundary.\nClick to sort descending by this column.", TableSortColumn.AboveP99);
                    DrawSortableHeaderCell(ref x, y, _drawTimeColumnWidth, h, "avg >p99", "Average execution time of samples above the approximate p99 boundary.\nClick to sort descending by this column.", TableSortColumn.AvgAboveP99);
                    DrawSortableHeaderCell(ref x, y, _drawTimeColumnWidth, h, "p99", "Approximate 99th percentile: about 99% of method invocations completed at or below this duration.\nClick to sort descending by this column.", TableSortColumn.P99);
                    DrawSortableHeaderCell(ref x, y, _drawCountColumnWidth, h, "> p95", "Number of samples above the approximate p95 histogram boundary.\nClick to sort descending by this column.", TableSortColumn.AboveP95);
                    DrawSortableHeaderCell(ref x, y, _drawTimeColumnWidth, h, "avg >p95", "Average execution time of samples above the approximate p95 boundary.\nClick to sort descending by this column.", TableSortColumn.AvgAboveP95);
                    DrawSortableHeaderCell(ref x, y, _drawTimeColumnWidth, h, "p95", "Approximate 95th percentile: about 95% of method invocations completed at or below this duration.\nClick to sort descending by this column.", TableSortColumn.P95);
                    DrawSortableHeaderCell(ref x, y, _drawCountColumnWidth, h, "samples", "Number of method invocations currently retained in the rolling 60-second window.\nClick to sort descending by this column.", TableSortColumn.Samples);
                    DrawSortableHeaderCell(ref x, y, _drawCountColumnWidth, h, "gc samples", "Slow method invocations observed in a frame where a managed GC collection counter changed.\nThis is correlation, not proof that the method caused the collection.\nClick to sort descending by this column.", TableSortColumn.GcSamples);
                }
                DrawSortableHeaderCell(ref x, y, _drawClassColumnWidth, h, "Class", "Full declaring-class name. The column fits the longest displayed class, including namespaces and nested types.\nClick to sort ascending by this text column.", TableSortColumn.Class);
                DrawSortableHeaderCell(ref x, y, _drawMethodColumnWidth, h, "Class:Method", "Short declaring-class name followed by the measured method and its parameters. Call tree opens recorded runtime contexts.\nClick to sort ascending by this text column.", TableSortColumn.Method);
            }
            finally { GUI.EndGroup(); }
        }

        /// <summary>
        /// The active column gets an arrow: ▲ for text columns, ▼ for numeric ones. A click hands
        /// the column to SetSortColumn. x advances by the cell width so calls chain left to right.
        /// </summary>
        private void DrawSortableHeaderCell(ref float x, float y, float width, float height, string text, string tooltip, TableSortColumn column)
        {
            Rect r = new Rect(x, y, width, height);
            bool active = CurrentSortColumn == column;
            GUIStyle style = active ? _activeHeaderLabelStyle : _headerLabelStyle;
            string label = text ?? string.Empty;
            if (active) label += IsTextSortColumn(column) ? " ▲" : " ▼";
            if (GUI.Button(r, new GUIContent(label, tooltip ?? string.Empty), style)) SetSortColumn(column);
            x += width;
        }

        /// <summary>
        /// Flat height is row count times row height. Grouped height adds every group header plus
        /// the rows of expanded groups. Example: three groups at 22 px, one expanded with 5 rows at
        /// 20 px, gives 166. The minimum of 1 keeps the scroll area from being zero high.
        /// </summary>
        private float CalculateTableContentHeight()
        {
            if (!_groupByMod)
                return Mathf.Max(1f, _cachedFlatRows.Count * CurrentRowHeight);
            float h = 0f;
            lock (_lock)
            {
                var groups = _cachedGroupedRows;
                for (int i = 0; i < groups.Count; i++)
                {
                    h += CurrentGroupHeight;
                    bool expanded;
                    if (_groupExpanded.TryGetValue(groups[i].GroupId, out expanded) && expanded)
                        h += groups[i].Rows.Count * CurrentRowHeight;
                }
            }
            return Mathf.Max(1f, h);
        }

        private void DrawTableContent(Rect contentRect)
        {
            // The visible band is the scroll offset plus the window height minus 145 px for the
            // surrounding controls (at least 100), widened by the overscan on both sides.
            float visibleTop = _profilerScroll.y - VirtualizationOverscan;
            float visibleBottom = _profilerScroll.y + Mathf.Max(100f, MainWindowHeight - 145f) + VirtualizationOverscan;
            // y advances for every row, drawn or skipped, so row positions agree with
            // CalculateTableContentHeight.
            float y = 0f;
            if (_groupByMod)
            {
                var groups = _cachedGroupedRows;
                for (int g = 0; g < groups.Count; g++)
                {
                    var group = groups[g];
                    DrawGroupRow(contentRect, ref y, group, visibleTop, visibleBottom);
                    bool expanded;
                    lock (_lock)
                    {
                        // For a collapsed or unknown group, continue leaves the lock and skips its
                        // rows.
                        if (!_groupExpanded.TryGetValue(group.GroupId, out expanded) || !expanded) continue;
                    }
                    var rows = group.Rows;
                    for (int i = 0; i < rows.Count; i++)
                        DrawDataRow(contentRect, ref y, rows[i], true, visibleTop, visibleBottom);
                }
            }
            else
            {
                var rows = _cachedFlatRows;
                for (int i = 0; i < rows.Count; i++)
                    DrawDataRow(contentRect, ref y, rows[i], false, visibleTop, visibleBottom);
            }
        }

        /// <summary>
        /// Off-screen group rows only advance y. Both the arrow button and the name button toggle
        /// the group; the flip is written under _lock and the view is marked dirty so cached rows
        /// and layout rebuild.
        /// </summary>
        private void DrawGroupRow(Rect contentRect, ref float y, GroupRowView group, float visibleTop, float visibleBottom)
        {
            float rowHeight = CurrentGroupHeight;
            if (!RowVisible(y, rowHeight, visibleTop, visibleBottom)) { y += rowHeight; return; }
            bool expanded;
            lock (_lock) { _groupExpanded.TryGetValue(group.GroupId, out expanded); }
            float x = contentRect.x;
            float rowY = contentRect.y + y;
            Rect toggleRect = InsetGroupToggleRect(new Rect(x, rowY, GroupToggleWidth, rowHeight));
            bool toggleChanged = GUI.Button(toggleRect, expanded ? "▼" : "▶", _compactButtonStyle);
            x += GroupToggleWidth;
            float labelWidth = _drawModColumnWidth - GroupToggleWidth;
            // The tooltip always holds the full group name, even when the label is shortened.
            toggleChanged |= GUI.Button(new Rect(x, rowY, labelWidth, rowHeight), new GUIContent(GetGroupDisplayName(group), group.GroupName), _groupLabelStyle);
            x += labelWidth;
            if (toggleChanged)
            {
                lock (_lock) { _groupExpanded[group.GroupId] = !expanded; }
                MarkViewDirty();
            }
            if (_profilerView == ProfilerView.Avg1s)
            {
                DrawCell(ref x, rowY, _drawAvgTimeColumnWidth, rowHeight, FormatMs(group.Summary.Avg1sMsPerFrame), _labelStyle);
                DrawCell(ref x, rowY, _drawAvgCountColumnWidth, rowHeight, FormatCount(group.Summary.Avg1sCallsPerFrame), _labelStyle);
                DrawCell(ref x, rowY, _drawAvgCallColumnWidth, rowHeight, FormatAverageCall(group.Summary.Avg1sAverageCallMs), _labelStyle);
            }
            else
            {
                DrawMaxColumns(ref x, rowY, rowHeight, group.Summary.Max);
            }
            // Empty class and method cells keep the following columns aligned with the header.
            DrawCell(ref x, rowY, _drawClassColumnWidth, rowHeight, string.Empty, _labelStyle);
            DrawCell(ref x, rowY, _drawMethodColumnWidth, rowHeight, string.Empty, _labelStyle);
            y += rowHeight;
        }

        /// <summary>
        /// Off-screen rows only advance y. In grouped mode the mod cell stays empty because the
        /// group row already names the mod.
        /// </summary>
        private void DrawDataRow(Rect contentRect, ref float y, FlatRowView row, bool grouped, float visibleTop, float visibleBottom)
        {
            float rowHeight = CurrentRowHeight;
            if (!RowVisible(y, rowHeight, visibleTop, visibleBottom)) { y += rowHeight; return; }
            GeneralMethodEntry entry = row.Entry;
            float x = contentRect.x;
            float rowY = contentRect.y + y;
            DrawCell(ref x, rowY, _drawModColumnWidth, rowHeight, grouped ? string.Empty : GetModName(entry), _labelStyle, entry.Tooltip);
            if (_profilerView == ProfilerView.Avg1s)
            {
                DrawCell(ref x, rowY, _drawAvgTimeColumnWidth, rowHeight, FormatMs(row.Snapshot.Avg1sMsPerFrame), _labelStyle);
                DrawCell(ref x, rowY, _drawAvgCountColumnWidth, rowHeight, FormatCount(row.Snapshot.Avg1sCallsPerFrame), _labelStyle);
                DrawCell(ref x, rowY, _drawAvgCallColumnWidth, rowHeight, FormatAverageCall(row.Snapshot.Avg1sAverageCallMs), _labelStyle);
            }
            else
            {
                DrawMaxColumns(ref x, rowY, rowHeight, row.Snapshot.MaxSnapshot);
            }
            DrawCell(ref x, rowY, _drawClassColumnWidth, rowHeight, GetClassName(entry), _labelStyle, entry.Tooltip);
            // The toggle shows as on only when the tree window is visible and showing this entry.
            // Switching it on routes to ShowInCallTree; switching it off hides the tree window.
            bool treeShown = _callTreeWindow.RequestedVisible && ReferenceEquals(_treeSelectedMethod, entry);
            Rect treeButtonRect = InsetButtonRect(new Rect(x, rowY, _drawCallTreeButtonWidth, rowHeight));
            bool treeRequested = GUI.Toggle(treeButtonRect, treeShown, new GUIContent("Call tree", "Show or hide recorded calling contexts, then navigate to their root, parent or children."), _compactButtonStyle);
            if (treeRequested != treeShown)
            {
                if (treeRequested) ShowInCallTree(entry);
                else _callTreeWindow.RequestedVisible = false;
            }
            // The method text cell is narrowed by the button and 4 px gap, so the row still totals
            // _drawMethodColumnWidth, matching CalculateMethodColumnWidth.
            x += _drawCallTreeButtonWidth + CallTreeButtonGap;
            DrawCell(ref x, rowY, _drawMethodColumnWidth - _drawCallTreeButtonWidth - CallTreeButtonGap, rowHeight, GetMethodDisplayName(entry), _labelStyle, entry.Tooltip);
            y += rowHeight;
        }

        /// <summary>
        /// The cells follow the header order of the 60-second view, from raw max through gc
        /// samples.
        /// </summary>
        private void DrawMaxColumns(ref float x, float y, float height, RollingMaxSnapshot max)
        {
            DrawCell(ref x, y, _drawTimeColumnWidth, height, FormatRawMax(max), _labelStyle);
            DrawCell(ref x, y, _drawTimeColumnWidth, height, FormatMs(max.SecondMaxMs), _labelStyle);
            DrawCell(ref x, y, _drawTimeColumnWidth, height, FormatMs(max.ThirdMaxMs), _labelStyle);
            DrawCell(ref x, y, _drawCountColumnWidth, height, FormatCount(max.AboveP99Count), _labelStyle);
            DrawCell(ref x, y, _drawTimeColumnWidth, height, FormatMs(max.AvgAboveP99Ms), _labelStyle);
            DrawCell(ref x, y, _drawTimeColumnWidth, height, FormatMs(max.P99Ms), _labelStyle);
            DrawCell(ref x, y, _drawCountColumnWidth, height, FormatCount(max.AboveP95Count), _labelStyle);
            DrawCell(ref x, y, _drawTimeColumnWidth, height, FormatMs(max.AvgAboveP95Ms), _labelStyle);
            DrawCell(ref x, y, _drawTimeColumnWidth, height, FormatMs(max.P95Ms), _labelStyle);
            DrawCell(ref x, y, _drawCountColumnWidth, height, FormatCount(max.WindowSampleCount), _labelStyle);
            DrawCell(ref x, y, _drawCountColumnWidth, height, FormatCount(max.GcSampleCount), _labelStyle);
        }

        /// <summary>
        /// Both bounds are inclusive: a row at y 100 with height 20 is drawn when visibleTop is
        /// 120.
        /// </summary>
        private static bool RowVisible(float y, float height, float visibleTop, float visibleBottom)
        {
            return y + height >= visibleTop && y <= visibleBottom;
        }

        private static Rect InsetGroupToggleRect(Rect rect)
        {
            // Preserve the group toggle button's familiar size, but center it within the taller row.
            rect.x += 1f;
            // The rect moves 1 px right and 3 px down and shrinks by 3 px in width and 6 px in
            // height, never below 1x1; a 24x22 cell yields a 21x16 button.
            rect.y += 3f;
            rect.width = Mathf.Max(1f, rect.width - 3f);
            rect.height = Mathf.Max(1f, rect.height - 6f);
            return rect;
        }

        /// <summary>
        /// A uniform 1 px inset on every side, with a 1x1 floor, keeps neighbouring buttons from
        /// touching.
        /// </summary>
        private static Rect InsetButtonRect(Rect rect)
        {
            rect.x += 1f;
            rect.y += 1f;
            rect.width = Mathf.Max(1f, rect.width - 2f);
            rect.height = Mathf.Max(1f, rect.height - 2f);
            return rect;
        }

        /// <summary>
        /// Null text and tooltip become empty strings. x advances by the width so each call places
        /// the next cell to its right.
        /// </summary>
        private static void DrawCell(ref float x, float y, float width, float height, string text, GUIStyle style, string tooltip = null)
        {
            GUI.Label(new Rect(x, y, width, height), new GUIContent(text ?? string.Empty, tooltip ?? string.Empty), style);
            x += width;
        }

    }
}
