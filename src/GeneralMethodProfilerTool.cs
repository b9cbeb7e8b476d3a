/*
 * Times chosen methods while the game runs, and draws the window that explores where each one was
 * called from. Per-method rolling stats are handed to a background worker through a deduplicated
 * queue. The worker drains that queue and revisits every stat that still has data about once per
 * second. All processing is serialized by _analyticsProcessingLock, while the queue collections
 * themselves are guarded by _analyticsQueueLock. The profiler table's rows are rebuilt only when
 * the view changes, is marked dirty or its refresh interval passes. The call-tree window turns the
 * selected method's CallNode contexts into sorted TreeNodeView rows, rebuilt at most every 0.25 s,
 * and draws only the rows in view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Threading;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using ValheimProfiler.Core;
using ValheimProfiler.Core.Profiling;
using ValheimProfiler.UI;

namespace ValheimProfiler.Tools.GeneralMethodProfiler
{
    internal sealed partial class GeneralMethodProfilerTool : IProfilerTool
    {
        internal const string ToolId = "GeneralMethodProfiler";
        internal const string HarmonyId = "welderel.ValheimProfiler.GeneralMethodProfiler";
        internal const string DisplayTitle = "General Method Profiler";

        private readonly ValheimProfilerApp _app;
        private readonly ManualLogSource _logger;
        private readonly InstrumentationLog _instrumentationLog;
        private readonly WindowManager _windows;
        private readonly ThemeManager _theme;
        private readonly Harmony _harmony;
        private readonly InstrumentationSession _instrumentation;

        private readonly ProfilerWindow _mainWindow;
        private readonly ProfilerWindow _callTreeWindow;
        private Vector2 _profilerScroll;
        private Vector2 _selectionScroll;
        private Vector2 _helpScroll;
        private readonly SelectionPolicy _selectionPolicy;
        /// <summary>
        /// Auto-reset event that wakes the worker before its 200 ms timeout. StartAnalyticsThread
        /// creates it lazily, and StopAnalyticsThread disposes it and sets it back to null.
        /// </summary>
        private AutoResetEvent _analyticsWakeEvent;
        private Thread _analyticsThread;
        /// <summary>
        /// The worker loop reads this flag on each pass; clearing it ends the loop after the
        /// current wait and pass.
        /// </summary>
        private volatile bool _analyticsThreadRunning;
        /// <summary>
        /// Realtime of the last full sweep. ProcessQueuedAnalytics sweeps again once at least 1 s
        /// has passed, or if the clock went backwards.
        /// </summary>
        private float _lastAnalyticsSweepRealtime;
        private GUIStyle _labelStyle;
        private GUIStyle _headerLabelStyle;
        private GUIStyle _activeHeaderLabelStyle;
        private GUIStyle _groupLabelStyle;
        private GUIStyle _compactButtonStyle;
        private GUISkin _styleSkin;
        private bool _selectedOnly;
        private bool _showUnavailable;
        private bool _selectionDirty;
        private bool _listReady;
        /// <summary>
        /// Volatile because the analytics worker reads it; while it is false the worker skips
        /// processing entirely.
        /// </summary>
        private volatile bool _profilingActive;
        private InstrumentationTransition _instrumentationTransition;
        private InstrumentationCatalog _installCatalog;
        private int _installIndex;
        private int _installInstrumentationFailures;
        private int _installSafetySkipped;
        private bool _installCancelRequested;
        private InstrumentationLog.Operation _transitionLog;
        private int _removalIndex;
        private int _removalAttempted;
        private int _removalRemoved;
        private bool _restartAfterRemoval;

        private int _rollbackProgressStart;

        private int _rollbackProgressTotal;

        private volatile bool _ignoreGcAllocations;
        private volatile bool _excludeMeasuredNestedCalls;
        private bool _gradualProfilingStart;
        private string _targetFpsText;
        private bool _statsFrozen;
        private int _currentFrame;
        private int _currentRealtimeMs;
        private int _frozenFrame;
        private float _frozenRealtime;
        private int _lastObservedGc0;
        private int _lastObservedGc1;
        private int _lastObservedGc2;

        private bool _lastRenderedGroupByMod;

        private float _nextViewRefreshTime;

        private float _drawModColumnWidth;
        private float _drawTimeColumnWidth;
        private float _drawCountColumnWidth;
        private float _drawAvgTimeColumnWidth;
        private float _drawAvgCountColumnWidth;
        private float _drawAvgCallColumnWidth;
        private float _drawClassColumnWidth;
        private float _drawMethodColumnWidth;
        private float _drawCallTreeButtonWidth;
        private const float CallTreeButtonGap = 4f;
        private float _drawContentWidth;

        private bool _lastLayoutGroupByMod;
        private GUISkin _lastLayoutSkin;

        private static int _mainThreadId;
        private static GeneralMethodProfilerTool _instance;

        private GeneralMethodEntry _treeSelectedMethod;
        private CallNode _treeSelectedNode;
        private TreeNodeView _treeRootView;
        private TreeNodeView _treeCurrentView;
        private Vector2 _treeScroll;
        private GUIStyle _helpLabelStyle;
        private float _nextTreeRefresh;
        private const int TreeNumberColumns = 14;
        private GUISkin _treeLayoutSkin;
        private InvocationFrame[] _callStack;
        private int _stackDepth;
        private int _maxTreeNodes;
        private int _treeNodeCount;
        private static long _sessionEpoch;
        private long _nextSequence;
        private bool _insideHook;
        private long _depthLimitHits;
        private long _treeLimitHits;
        private long _stackMismatches;
        private long _hookFailures;
        private long _ignoredGcSamples;

        private int _selectedMethodCount;

        private bool _filtersDirty;

        private float _saveFiltersAt;

        private const float GcCheckMinSampleMs = 1f;

        private const float VirtualizationOverscan = 80f;
        private const float GroupToggleWidth = 14f;
        private const int MaxDisplayedCount = 9999999;
        private const double MaxDisplayedMs = 999.999;

        private const double IsolatedRawMaxMinMs = 8.0;

        private const double IsolatedRawMaxMultiplier = 4.0;

        private const float MinModColumnWidth = 140f;
        private const float MaxModColumnWidth = 460f;
        private const int MaxGroupedModNameCharsOnMax60 = 50;
        private const float TimeColumnWidth = 82f;
        private const float CountColumnWidth = 82f;
        private const float AvgTimeColumnWidth = 104f;
        private const float AvgCountColumnWidth = 112f;
        private const float AvgCallColumnWidth = 96f;
        private const float MethodColumnMinWidth = 260f;
        private const float MethodColumnMaxWidth = 1800f;
        private const float WindowHorizontalPadding = 28f;

        /// <summary>
        /// Calling this again while the worker runs does nothing. An existing wake event is reused
        /// rather than replaced.
        /// </summary>
        private void StartAnalyticsThread()
        {
            if (_analyticsThreadRunning)
                return;

            if (_analyticsWakeEvent == null)
                _analyticsWakeEvent = new AutoResetEvent(false);

            // The flag is set before Start so the loop condition already holds on the worker's
            // first check.
            _analyticsThreadRunning = true;

            // A background thread does not keep the process alive if the game exits without
            // StopAnalyticsThread.
            _analyticsThread = new Thread(AnalyticsThreadLoop)
            {
                IsBackground = true,
                Name = "GeneralMethodProfilerAnalytics"
            };

            _analyticsThread.Start();
        }

        /// <summary>
        /// The order matters here: clear the flag, wake the worker so it sees the flag without
        /// waiting out its 200 ms timeout, join for up to 1 s, then dispose the event.
        /// </summary>
        private void StopAnalyticsThread()
        {
            _analyticsThreadRunning = false;

            try
            {
                _analyticsWakeEvent?.Set();
            }
            catch
            {
            }

            if (_analyticsThread != null && _analyticsThread.IsAlive)
            {
                try
                {
                    _analyticsThread.Join(1000);
                }
                catch
                {
                }
            }

            _analyticsThread = null;

            try
            {
                _analyticsWakeEvent?.Dispose();
            }
            catch
            {
            }

            _analyticsWakeEvent = null;
        }

        /// <summary>
        /// Runs on the worker thread, waking on the event or every 200 ms. Holding the processing
        /// lock serializes each pass with FlushAnalyticsAt and ClearAnalyticsQueues, so a clear
        /// cannot land halfway through a pass. Exceptions are swallowed so one failing pass does
        /// not end the thread.
        /// </summary>
        private void AnalyticsThreadLoop()
        {
            while (_analyticsThreadRunning)
            {
                try
                {
                    _analyticsWakeEvent.WaitOne(200);

                    lock (_analyticsProcessingLock)
                    {
                        // Do not let the worker resurrect or retain analytics from a stopped session.
                        if (!_profilingActive)
                        {
                            // Inside a lock, continue still releases the lock before the next
                            // wait.
                            continue;
                        }

                        // With forceSweep false, the full active set is revisited at most once per
                        // second; dirty stats are handled on every pass.
                        ProcessQueuedAnalytics(CurrentRealtime, false);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Callers hold _analyticsProcessingLock. The queue lock is held only while taking the
        /// dirty stats and a copy of the active set. The per-stat work runs outside it, so
        /// QueueAnalyticsWork is not blocked while stats are processed.
        /// </summary>
        private void ProcessQueuedAnalytics(float now, bool forceSweep)
        {
            List<RollingProfilerStat> dirty;
            List<RollingProfilerStat> activeSnapshot;

            lock (_analyticsQueueLock)
            {
                dirty = new List<RollingProfilerStat>(_dirtyAnalyticsQueue.Count);

                while (_dirtyAnalyticsQueue.Count > 0)
                {
                    RollingProfilerStat stat = _dirtyAnalyticsQueue.Dequeue();
                    // Removing the stat from the dedup set here lets it be queued again while this
                    // pass is still processing it.
                    _queuedAnalyticsStats.Remove(stat);
                    dirty.Add(stat);
                }

                activeSnapshot = _activeAnalyticsStats.ToList();
            }

            // For example, with the last sweep at 10.0: now 10.7 does not sweep, now 11.0 sweeps,
            // and now 3.0 also sweeps because the clock went backwards.
            bool shouldSweep =
                forceSweep ||
                now - _lastAnalyticsSweepRealtime >= 1.0f ||
                now < _lastAnalyticsSweepRealtime;

            if (shouldSweep)
                _lastAnalyticsSweepRealtime = now;

            // Any dirty stat that still has data after processing joins the active set, so later
            // sweeps keep revisiting it without new samples.
            foreach (RollingProfilerStat stat in dirty)
            {
                stat.ProcessBackgroundAnalytics(now);

                if (stat.HasAnyAnalyticsData)
                {
                    lock (_analyticsQueueLock)
                    {
                        _activeAnalyticsStats.Add(stat);
                    }
                }
            }

            // Passes that are not sweeping stop after the dirty stats.
            if (!shouldSweep)
                return;

            // The snapshot was taken before this pass added dirty stats to the active set, so
            // stats activated just now are not swept again in the same pass.
            foreach (RollingProfilerStat stat in activeSnapshot)
                stat.ProcessBackgroundAnalytics(now);

            lock (_analyticsQueueLock)
            {
                // Stats whose analytics have fully drained are dropped, so sweeps touch only stats
                // that still hold data.
                _activeAnalyticsStats.RemoveWhere(stat => !stat.HasAnyAnalyticsData);
            }
        }

        /// <summary>
        /// HashSet.Add returns false for a stat already waiting, so each stat sits in the queue at
        /// most once until it is dequeued. The worker is woken either way.
        /// </summary>
        private void QueueAnalyticsWork(RollingProfilerStat stat)
        {
            lock (_analyticsQueueLock)
            {
                if (_queuedAnalyticsStats.Add(stat))
                    _dirtyAnalyticsQueue.Enqueue(stat);
            }

            try
            {
                _analyticsWakeEvent?.Set();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The processing lock is taken before the queue lock, the same order the worker uses. This
        /// avoids deadlock and waits for any pass in flight to finish before clearing.
        /// </summary>
        private void ClearAnalyticsQueues()
        {
            lock (_analyticsProcessingLock)
            {
                lock (_analyticsQueueLock)
                {
                    _dirtyAnalyticsQueue.Clear();
                    _queuedAnalyticsStats.Clear();
                    _activeAnalyticsStats.Clear();
                }
            }
        }

        /// <summary>
        /// Runs a forced sweep on the caller's thread at the given time, waiting for any worker
        /// pass to finish first.
        /// </summary>
        private void FlushAnalyticsAt(float now)
        {
            lock (_analyticsProcessingLock)
            {
                ProcessQueuedAnalytics(now, true);
            }
        }

        /// <summary>
        /// The Frame budget view refreshes ten times per second; every other view refreshes once
        /// per second.
        /// </summary>
        private float GetRefreshInterval(ProfilerView view)
        {
            return view == ProfilerView.Avg1s
                ? 0.1f
                : 1.0f;
        }

        /// <summary>
        /// The table is rebuilt when the view or grouping changed, the view was flagged dirty, or
        /// the interval elapsed. Only one of the flat or grouped caches is kept filled at a time.
        /// </summary>
        private void RefreshCachedViewIfNeeded()
        {
            bool viewChanged =
                _lastRenderedProfilerView != _profilerView ||
                _lastRenderedGroupByMod != _groupByMod;

            float now = DisplayRealtime;
            float refreshInterval = GetRefreshInterval(_profilerView);

            if (!viewChanged && !_viewDirty && now < _nextViewRefreshTime)
                return;

            List<FlatRowView> rows = BuildRows(DisplayFrame, DisplayRealtime);
            HashSet<GeneralMethodEntry> nextLayoutSampledEntries =
                new HashSet<GeneralMethodEntry>(rows.Select(row => row.Entry));

            // SetEquals ignores order, so rows that merely reorder do not force column widths to
            // be measured again.
            if (!_layoutSampledEntries.SetEquals(nextLayoutSampledEntries))
            {
                _layoutSampledEntries.Clear();

                foreach (GeneralMethodEntry entry in nextLayoutSampledEntries)
                    _layoutSampledEntries.Add(entry);

                _layoutMetricsDirty = true;
            }

            if (_groupByMod)
            {
                _cachedGroupedRows = BuildGroupedRows(rows);
                _cachedFlatRows.Clear();
            }
            else
            {
                _cachedFlatRows = rows;
                _cachedGroupedRows.Clear();
            }

            _lastRenderedProfilerView = _profilerView;
            _lastRenderedGroupByMod = _groupByMod;
            _viewDirty = false;
            // For example, rebuilding the Frame budget view at now = 5.0 schedules the next rebuild
            // for 5.1.
            _nextViewRefreshTime = now + refreshInterval;
        }

        private float TreeContentWidth => _treeNameWidth + (TreeNumberColumns * _treeNumberWidth) + _treeOpenWidth;

        /// <summary>
        /// A method with exactly one recorded context opens straight at that node. Otherwise the
        /// node is null, and the window lists every context to choose from.
        /// </summary>
        private void ShowInCallTree(GeneralMethodEntry entry)
        {
            _treeSelectedMethod = entry;
            _treeSelectedNode = entry.Contexts.Count == 1 ? entry.Contexts[0] : null;
            _treeScroll = Vector2.zero;
            // Marking the view dirty makes RefreshTreeView rebuild on the next draw instead of
            // waiting out its 0.25 s throttle.
            _treeViewDirty = true;
            _callTreeWindow.RequestedVisible = true;
            _app.ShowUi();
            _windows.BringToFront(_callTreeWindow);
        }

        /// <summary>
        /// Passing null returns the window to the context list of _treeSelectedMethod.
        /// </summary>
        private void SelectTreeNode(CallNode node)
        {
            _treeSelectedNode = node;
            _treeScroll = Vector2.zero;
            _treeViewDirty = true;
        }

        /// <summary>
        /// Draws the call-tree window. Either the context chooser (no node selected) or a node's
        /// root, current and children summaries are shown, followed by a row table with only the
        /// rows in view drawn.
        /// </summary>
        private void DrawCallTreeWindow(int id)
        {
            EnsureStyles();
            // Column widths are measured from header and sample text, and only when the GUI.skin
            // object changes, because the skin's fonts set the text sizes.
            if (!ReferenceEquals(_treeLayoutSkin, GUI.skin))
            {
                _treeLayoutSkin = GUI.skin;
                _treeNumberWidth = CalculateHeaderAwareWidth(102f, "samples 60s", "gc samples",
                    "9999999.999");
                _treeOpenWidth = CalculateHeaderAwareWidth(72f, "Navigate", "Open");
                _treeNameWidth = CalculateHeaderAwareWidth(440f, "Context / method");
            }

            // Refreshing once here and again after the navigation buttons means a click in this
            // frame rebuilds the lists before rows are drawn.
            RefreshTreeView();
            GUILayout.BeginHorizontal();
            HeaderLabel("Observed main-thread call contexts", GUILayout.ExpandWidth(true));
            if (GUILayout.Button("Close", GUILayout.Width(70f)))
                _callTreeWindow.RequestedVisible = false;
            GUILayout.EndHorizontal();

            DrawCaptureDiagnostics();

            if (_treeSelectedMethod == null)
            {
                Label("Open a method using Call tree in the profiler table.");
                return;
            }

            GUILayout.BeginHorizontal();
            bool oldEnabled = GUI.enabled;
            // Navigation buttons are disabled by narrowing GUI.enabled; the caller's value is
            // restored once the buttons are done.
            GUI.enabled = oldEnabled && _treeSelectedNode != null;
            if (GUILayout.Button(
                new GUIContent(
                    "Choose context",
                    "Return to all recorded contexts of the method originally opened from the table."),
                GUILayout.Width(125f)))
            {
                SelectTreeNode(null);
            }

            // Parent and Root share the need for a parent. Root is therefore disabled on a root
            // node, and neither click can dereference a null node.
            GUI.enabled = oldEnabled && _treeSelectedNode?.Parent != null;
            if (GUILayout.Button("Parent", GUILayout.Width(80f))) SelectTreeNode(_treeSelectedNode.Parent);
            if (GUILayout.Button("Root", GUILayout.Width(80f))) SelectTreeNode(_treeSelectedNode.Root);
            GUI.enabled = oldEnabled && _treeSelectedNode != null;
            if (GUILayout.Button(
                new GUIContent(
                    "Contexts of current method",
                    "Inspect every recorded calling context of the current method, including other roots and recursion levels."),
                GUILayout.Width(195f)))
            {
                // Switches to the method of the node in view, then shows all of that method's
                // contexts.
                _treeSelectedMethod = _treeSelectedNode.Entry;
                SelectTreeNode(null);
            }

            GUI.enabled = oldEnabled;
            GUILayout.FlexibleSpace();
            Label(_statsFrozen ? "PAUSED - data frozen" : (_profilingActive ? "LIVE" : "OFF"));
            GUILayout.EndHorizontal();
            RefreshTreeView();

            if (_treeSelectedNode == null)
            {
                GUILayout.Label(
                    new GUIContent("Choose a context: " + _treeSelectedMethod.DisplayName, _treeSelectedMethod.Tooltip),
                    _headerLabelStyle);
                GUILayout.Label(
                    "Each row is a distinct full runtime path. Session totals persist until reset; rolling columns cover 60 seconds.",
                    _helpLabelStyle);
                if (_treeContexts.Count == 0)
                {
                    GUILayout.Label("No call contexts were retained for this method. Trigger it after starting capture, or check the node/depth limits.", _helpLabelStyle);
                    return;
                }
            }
            else
            {
                DrawNodeSummary("Root", _treeRootView);
                // When the current node is the root, its summary is not drawn a second time.
                if (ReferenceEquals(_treeSelectedNode, _treeSelectedNode.Root))
                    Label("Current is the root node shown above.");
                else
                    DrawNodeSummary("Current", _treeCurrentView);
                HeaderLabel("Direct children - select Open to navigate down");
                if (_treeChildren.Count == 0)
                {
                    GUILayout.Label(
                        "No recorded children. Unselected, unavailable or capped descendants are not represented; this does not prove the method calls nothing else.",
                        _helpLabelStyle);
                    return;
                }
            }

            DrawTreeHeader();
            _treeScroll = GUILayout.BeginScrollView(_treeScroll, false, true);
            float rowHeight = CurrentRowHeight;
            // Picks rows by the same condition as the header section above, so the table matches
            // the text drawn before it.
            List<TreeNodeView> rows = _treeSelectedNode == null ? _treeContexts : _treeChildren;
            // Reserves space for every row so the scroll bar spans the full list, with at least
            // one row height.
            float contentHeight = Mathf.Max(rowHeight, rows.Count * rowHeight);
            Rect content = GUILayoutUtility.GetRect(
                TreeContentWidth,
                contentHeight,
                GUILayout.Width(TreeContentWidth),
                GUILayout.Height(contentHeight));
            // Only visible rows are drawn, with three rows of overscan above and the rest below.
            // For example, with rowHeight 20, scroll y 400 and a 300 px window, first = 20 − 3 =
            // 17 and last = min(count, 17 + 15 + 6) = 38.
            int first = Mathf.Max(0, Mathf.FloorToInt(_treeScroll.y / rowHeight) - 3);
            int last = Mathf.Min(rows.Count, first + Mathf.CeilToInt(_callTreeWindow.Rect.height / rowHeight) + 6);
            for (int i = first; i < last; i++)
                DrawTreeRow(rows[i], new Rect(content.x, content.y + i * rowHeight, content.width, rowHeight));
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Shows capture counters on one label; the tooltip explains each counter and repeats the
        /// full text in case the label is clipped.
        /// </summary>
        private void DrawCaptureDiagnostics()
        {
            string text = string.Format(
                "Nodes: {0}/{1} | Paths omitted: {2} | Depth omissions: {3} | ",
                _treeNodeCount, _maxTreeNodes, _treeLimitHits, _depthLimitHits) +
                string.Format(
                    "Stack mismatches: {0} | Hook errors: {1} | GC discarded: {2}",
                    _stackMismatches, _hookFailures, _ignoredGcSamples);
            GUILayout.Label(
                new GUIContent(
                    text,
                    "Path omissions: new paths not retained at the node cap; their method aggregates remain available.\n" +
                    "Depth omissions: deeper invocations excluded from both aggregates and topology.\n" +
                    "Stack mismatches or hook errors invalidate the active stack rather than inventing parent/child relations.\n" +
                    "GC discarded is capture diagnostics only, not a measured sample count.\n" + text),
                _labelStyle);
        }

        private void DrawNodeSummary(string title, TreeNodeView view)
        {
            if (view == null)
                return;

            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.Label(
                new GUIContent(title + ": " + view.Path, BuildNodePath(view.Node, true)),
                _headerLabelStyle);
            // Averages fall back to zero for a node with no calls, which avoids dividing by zero.
            double cumulativeAverage = view.Calls > 0
                ? view.InclusiveMs / view.Calls
                : 0d;
            double cumulativeSelfAverage = view.Calls > 0
                ? view.SelfMs / view.Calls
                : 0d;
            string sessionText =
                "Session - calls: " + FormatSessionCount(view.Calls) +
                " | inclusive total: " + FormatSessionMs(view.InclusiveMs) + " ms" +
                " | avg inclusive: " + FormatMs(cumulativeAverage) + " ms" +
                " | avg self: " + FormatMs(cumulativeSelfAverage) + " ms" +
                " | max self: " + FormatMs(view.MaxSelfMs) + " ms";

            GUILayout.Label(
                new GUIContent(
                    sessionText,
                    sessionText + "\nSelf excludes measured nested intervals and the profiler bookkeeping around those measured children; unmeasured nested work remains included."),
                _labelStyle);

            // The rolling figures below come from the node's 60-second snapshot. A node without a
            // stat shows the default, all-zero snapshot.
            RollingMaxSnapshot snapshot = view.Snapshot.MaxSnapshot;

            string rollingText =
                "60 sec - samples: " + FormatCount(snapshot.WindowSampleCount) +
                " | raw / 2nd / 3rd max: " +
                FormatRawMax(snapshot) + " / " +
                FormatMs(snapshot.SecondMaxMs) + " / " + FormatMs(snapshot.ThirdMaxMs) + " ms" +
                " | p95 / p99: " +
                FormatMs(snapshot.P95Ms) + " / " + FormatMs(snapshot.P99Ms) + " ms" +
                " | GC: " + FormatCount(snapshot.GcSampleCount);

            GUILayout.Label(new GUIContent(rollingText, rollingText), _labelStyle);

            string budgetText =
                "Above p95: " + FormatCount(snapshot.AboveP95Count) +
                " (avg " + FormatMs(snapshot.AvgAboveP95Ms) + " ms)" +
                " | above p99: " + FormatCount(snapshot.AboveP99Count) +
                " (avg " + FormatMs(snapshot.AvgAboveP99Ms) + " ms)" +
                " | " + string.Format(
                    "Frame budget @{0} FPS: {1} ms/frame, {2} calls/frame, {3} avg call",
                    FrameBudgetTargetFps,
                    FormatMs(view.Snapshot.Avg1sMsPerFrame),
                    FormatCount(view.Snapshot.Avg1sCallsPerFrame),
                    FormatAverageCall(view.Snapshot.Avg1sAverageCallMs));

            GUILayout.Label(new GUIContent(budgetText, budgetText), _labelStyle);
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Rebuilds the context, current, root and children views at most every 0.25 s unless
        /// marked dirty. With no method or no node selected, the matching lists become empty.
        /// </summary>
        private void RefreshTreeView()
        {
            float now = DisplayRealtime;
            if (!_treeViewDirty && now < _nextTreeRefresh)
                return;

            _treeViewDirty = false;
            _nextTreeRefresh = now + 0.25f;

            _treeContexts = _treeSelectedMethod == null
                ? new List<TreeNodeView>()
                : SortTreeRows(_treeSelectedMethod.Contexts.Select(CreateTreeView));
            _treeCurrentView = _treeSelectedNode == null ? null : CreateTreeView(_treeSelectedNode);
            // When the selected node is its own root, the current view is reused so the same
            // snapshot is not built twice.
            _treeRootView = _treeSelectedNode == null
                ? null
                : ReferenceEquals(_treeSelectedNode, _treeSelectedNode.Root)
                    ? _treeCurrentView
                    : CreateTreeView(_treeSelectedNode.Root);
            _treeChildren = _treeSelectedNode == null
                ? new List<TreeNodeView>()
                : SortTreeRows(_treeSelectedNode.Children.Values.Select(CreateTreeView));
        }

        /// <summary>
        /// Bundles a node's session counters, its path text and a frame-budget snapshot taken at
        /// the display frame and time. Nodes with no Stat get a default snapshot.
        /// </summary>
        private TreeNodeView CreateTreeView(CallNode node)
        {
            return new TreeNodeView
            {
                Node = node,
                Snapshot = node.Stat?.GetFrameBudgetSnapshot(
                    DisplayFrame,
                    DisplayRealtime,
                    FrameBudgetTargetFps) ?? default(RollingProfilerSnapshot),
                Calls = node.Calls,
                InclusiveMs = node.InclusiveMs,
                SelfMs = node.SelfMs,
                MaxSelfMs = node.MaxSelfMs,
                LastSelfMs = node.LastSelfMs,
                Path = BuildNodePath(node, false)
            };
        }

        /// <summary>
        /// Every column sorts descending, so Name runs Z to A over the name each row shows (the
        /// path in the context list, the method among children), and Self sorts by average self
        /// time per call. Ties fall back to ascending node Id, which keeps equal rows in the same
        /// order across refreshes.
        /// </summary>
        private List<TreeNodeView> SortTreeRows(IEnumerable<TreeNodeView> rows)
        {
            IOrderedEnumerable<TreeNodeView> sorted = _treeSortColumn switch
            {
                TreeSortColumn.Self => rows.OrderByDescending(row => row.Calls > 0 ? row.SelfMs / row.Calls : 0d),
                TreeSortColumn.Calls => rows.OrderByDescending(row => row.Calls),
                TreeSortColumn.RawMax => rows.OrderByDescending(row => row.Snapshot.MaxSnapshot.RawMaxMs),
                TreeSortColumn.Name => rows.OrderByDescending(row => _treeSelectedNode == null ? row.Path : GetMethodDisplayName(row.Node.Entry), StringComparer.OrdinalIgnoreCase),
                _ => rows.OrderByDescending(row => row.InclusiveMs)
            };
            return sorted.ThenBy(row => row.Node.Id).ToList();
        }

        /// <summary>
        /// Walks from the node up its parent chain, collecting Type.Method names, then reverses
        /// them so the root comes first. The result is prefixed with the node Id and the root
        /// entry's group name. The full form also appends the node's tooltip and serves as the
        /// summary tooltip.
        /// </summary>
        private static string BuildNodePath(CallNode node, bool full)
        {
            List<string> pieces = new List<string>();
            CallNode current = node;
            // The short form keeps at most 12 names; int.MaxValue leaves the full form effectively
            // unbounded.
            int limit = full ? int.MaxValue : 12;
            while (current != null && pieces.Count < limit)
            {
                pieces.Add(current.Entry.TypeEntry.Type.Name + "." + current.Entry.Method.Name);
                current = current.Parent;
            }

            // If ancestors remain past the limit, a marker gives their count as the next node's
            // Depth + 1; a node with Depth 4, for example, reads "... 5 ancestors ...".
            if (current != null)
                pieces.Add("... " + (current.Depth + 1) + " ancestors ...");
            pieces.Reverse();
            return "#" + node.Id + " " + node.Root.Entry.TypeEntry.GroupName + " | " +
                string.Join(" > ", pieces) + (full ? "\n" + node.Entry.Tooltip : string.Empty);
        }
    }
}
