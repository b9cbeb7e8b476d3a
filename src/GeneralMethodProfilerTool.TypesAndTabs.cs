/*
 * Holds the General Method Profiler's data shapes and part of its IMGUI drawing code. Per-method
 * records (GeneralMethodEntry) are grouped under declaring-type records, carry rolling statistics
 * and point at call-tree nodes (CallNode), and feed the flat, grouped and tree row views used by
 * the table. SelectionPolicy keeps the chosen method keys in a plain-text config file and rewrites
 * it through a temporary file. The setting handlers write each toggle to the config, and most of
 * them also reset statistics. EnsureStyles must run before Label, HeaderLabel or HelpSection,
 * because those draw with the styles it builds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using ValheimProfiler.Core;
using ValheimProfiler.Core.Profiling;
using ValheimProfiler.UI;

namespace ValheimProfiler.Tools.GeneralMethodProfiler
{
    internal sealed partial class GeneralMethodProfilerTool : IProfilerTool
    {
        /// <summary>
        /// Top-level tabs of the tool window.
        /// </summary>
        enum MainTab
        {
            Profiler,
            MethodsToProfile,
            Help,
            Safety
        }

        /// <summary>
        /// The two profiler table views: one-second averages and maxima over sixty seconds. The
        /// help text says sort order is saved separately for each view.
        /// </summary>
        enum ProfilerView
        {
            Avg1s,
            MaxOver60Sec
        }

        /// <summary>
        /// Levels of the selection tree, from the outermost group down to a single method, matching
        /// the mod, module and class levels described in the help text.
        /// </summary>
        enum SelectionRowKind
        {
            Group,
            Module,
            Type,
            Method
        }

        /// <summary>
        /// Which instrumentation transition is running, if any. RollingBack matches the help text's
        /// cancel-during-install behaviour, where installed methods are removed again.
        /// </summary>
        enum InstrumentationTransition
        {
            None,
            Installing,
            Removing,
            RollingBack
        }

        /// <summary>
        /// Unity message method names, compared with StringComparer.Ordinal, so only exact-case
        /// spellings match: "Update" is in the set, "update" is not.
        /// </summary>
        static readonly HashSet<string> UnityMessageNames = new HashSet<string>(StringComparer.Ordinal)
        {
            "Awake", "Start", "Update", "FixedUpdate", "LateUpdate", "OnGUI", "OnEnable", "OnDisable",
            "OnDestroy", "OnApplicationFocus", "OnApplicationPause", "OnApplicationQuit", "OnBecameVisible",
            "OnBecameInvisible", "OnCollisionEnter", "OnCollisionExit", "OnCollisionStay", "OnCollisionEnter2D",
            "OnCollisionExit2D", "OnCollisionStay2D", "OnTriggerEnter", "OnTriggerExit", "OnTriggerStay",
            "OnTriggerEnter2D", "OnTriggerExit2D", "OnTriggerStay2D", "OnAnimatorIK", "OnAnimatorMove",
            "OnAudioFilterRead", "OnJointBreak", "OnJointBreak2D", "OnMouseDown", "OnMouseDrag", "OnMouseEnter",
            "OnMouseExit", "OnMouseOver", "OnMouseUp", "OnMouseUpAsButton", "OnParticleCollision", "OnParticleTrigger",
            "OnParticleSystemStopped", "OnParticleUpdateJobScheduled", "OnPreCull", "OnPreRender", "OnPostRender",
            "OnRenderObject", "OnWillRenderObject", "OnRenderImage", "OnDrawGizmos", "OnDrawGizmosSelected",
            "OnValidate", "Reset", "OnTransformChildrenChanged", "OnTransformParentChanged", "OnRectTransformDimensionsChange",
            "OnBeforeTransformParentChanged", "OnCanvasGroupChanged", "OnCanvasHierarchyChanged", "OnDidApplyAnimationProperties",
            "OnLevelWasLoaded", "OnConnectedToServer", "OnDisconnectedFromServer", "OnFailedToConnect",
            "OnFailedToConnectToMasterServer", "OnMasterServerEvent", "OnNetworkInstantiate", "OnPlayerConnected",
            "OnPlayerDisconnected", "OnSerializeNetworkView", "OnServerInitialized"
        };

        /// <summary>
        /// Method names that Harmony treats as patch callbacks by convention, compared
        /// case-sensitively.
        /// </summary>
        static readonly HashSet<string> HarmonyCallbackNames = new HashSet<string>(StringComparer.Ordinal)
        {
            "Prefix", "Postfix", "Transpiler", "Finalizer", "Prepare", "Cleanup", "TargetMethod", "TargetMethods"
        };

        /// <summary>
        /// Harmony attribute names stored as full type names including the HarmonyLib namespace, so
        /// a lookup must use the full name and not the short attribute name.
        /// </summary>
        static readonly HashSet<string> HarmonyCallbackAttributes = new HashSet<string>(StringComparer.Ordinal)
        {
            "HarmonyLib.HarmonyPrefix", "HarmonyLib.HarmonyPostfix", "HarmonyLib.HarmonyTranspiler",
            "HarmonyLib.HarmonyFinalizer", "HarmonyLib.HarmonyReversePatch", "HarmonyLib.HarmonyPrepare",
            "HarmonyLib.HarmonyCleanup", "HarmonyLib.HarmonyTargetMethod", "HarmonyLib.HarmonyTargetMethods",
            "HarmonyLib.HarmonyILManipulator"
        };

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds. If Frequency were 10,000,000 ticks per second,
        /// one tick would be 0.0001 ms and 25,000 ticks would be 2.5 ms.
        /// </summary>
        static readonly double MsPerTick = 1000.0 / Stopwatch.Frequency;

        /// <summary>
        /// One declaring type within a group and module. It owns the method entries listed beneath
        /// it, and Expanded holds its open state in the selection tree.
        /// </summary>
        sealed class MethodTypeEntry
        {
            internal Type Type;
            internal string GroupId;
            internal string GroupName;
            internal string AssemblyName;
            internal string ModuleName;
            internal string ModuleKey;
            internal string TypeName;
            internal bool Expanded;
            /// <summary>
            /// Readonly so the list instance stays fixed for the entry's lifetime; callers add and
            /// remove items but never replace it.
            /// </summary>
            internal readonly List<GeneralMethodEntry> Methods = new List<GeneralMethodEntry>();
        }

        /// <summary>
        /// Per-method record shared by the selection tree, the table and the call tree. Key is the
        /// value SelectionPolicy.Save persists for selected methods, and Selected is the flag Save
        /// reads.
        /// </summary>
        sealed class GeneralMethodEntry
        {
            internal MethodTypeEntry TypeEntry;
            internal MethodInfo Method;
            internal string Key;
            internal string DisplayName;
            internal string TableDisplayName;
            internal string Tooltip;
            internal string SearchText;
            internal string UnsupportedReason;
            internal bool Selected;
            internal RollingProfilerStat Stat;
            /// <summary>
            /// Call-tree nodes in which this method has been observed. One method can appear under
            /// several parents.
            /// </summary>
            internal readonly List<CallNode> Contexts = new List<CallNode>();
        }

        /// <summary>
        /// One flat table row: a method entry paired with the statistics snapshot used to draw it.
        /// </summary>
        sealed class FlatRowView
        {
            internal GeneralMethodEntry Entry;
            internal RollingProfilerSnapshot Snapshot;
        }

        /// <summary>
        /// One grouped table row: the group's member rows with their combined summary, plus a score
        /// for the whole group.
        /// </summary>
        sealed class GroupRowView
        {
            internal string GroupId;
            internal string GroupName;
            internal List<FlatRowView> Rows;
            internal GroupSummary Summary;
            internal double AggregateScore;
        }

        /// <summary>
        /// One visible row of the selection tree. Kind decides which of TypeEntry, MethodEntry or
        /// Entries is meaningful for the row.
        /// </summary>
        sealed class SelectionRow
        {
            internal SelectionRowKind Kind;
            internal string Key;
            internal string Text;
            internal string Tooltip;
            internal MethodTypeEntry TypeEntry;
            internal GeneralMethodEntry MethodEntry;
            internal List<GeneralMethodEntry> Entries;
            internal int SelectedCount;
            internal int AvailableCount;
            internal int AvailableSelectedCount;
            internal int Indent;
            internal bool Expanded;
        }

        /// <summary>
        /// A node of the observed call tree. Parent and Root allow direct navigation upward, and
        /// Depth records how far the node sits below its root.
        /// </summary>
        sealed class CallNode
        {
            internal int Id;
            internal GeneralMethodEntry Entry;
            internal CallNode Parent;
            internal CallNode Root;
            internal int Depth;
            internal RollingProfilerStat Stat;
            internal long Calls;
            internal double InclusiveMs;
            internal double SelfMs;
            internal double MaxSelfMs;
            internal double LastSelfMs;
            /// <summary>
            /// Keyed by method entry, so repeated calls of the same child method under this node
            /// accumulate in one child node instead of creating new ones.
            /// </summary>
            internal readonly Dictionary<GeneralMethodEntry, CallNode> Children = new Dictionary<GeneralMethodEntry, CallNode>();
        }

        /// <summary>
        /// Per-draw copy of a call node's figures, plus its Path string, so sorting and drawing
        /// read stable values.
        /// </summary>
        sealed class TreeNodeView
        {
            internal CallNode Node;
            internal RollingProfilerSnapshot Snapshot;
            internal long Calls;
            internal double InclusiveMs;
            internal double SelfMs;
            internal double MaxSelfMs;
            internal double LastSelfMs;
            internal string Path;
        }

        /// <summary>
        /// Persists which method keys are selected. Entries that are absent from the file resolve
        /// to unselected.
        /// </summary>
        sealed class SelectionPolicy
        {
            readonly string _path;
            readonly Dictionary<string, bool> _overrides = new Dictionary<string, bool>(StringComparer.Ordinal);
            internal string LastError { get; private set; }

            internal SelectionPolicy(string path)
            {
                _path = path;
                Reload();
            }

            /// <summary>
            /// True only when the key was read or saved as selected. Missing keys and keys read
            /// from a "- " line both give false.
            /// </summary>
            internal bool Resolve(string key)
            {
                return _overrides.TryGetValue(key, out var selected) && selected;
            }

            /// <summary>
            /// Parses into a fresh dictionary first and swaps it in only after the whole file is
            /// read, so a read failure keeps the previous selection and records LastError instead
            /// of throwing.
            /// </summary>
            internal void Reload()
            {
                try
                {
                    var next = new Dictionary<string, bool>(StringComparer.Ordinal);
                    if (File.Exists(_path))
                    {
                        foreach (var raw in File.ReadAllLines(_path))
                        {
                            var line = raw.Trim();
                            // Skips comment lines and lines too short to hold a two-character
                            // prefix plus a key. For example, "+ " trims to "+" (length 1) and is
                            // ignored.
                            if (line.Length < 3 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                            // The key is everything after the two-character prefix, so "+  A"
                            // yields the key " A". When a key appears twice, the later line wins:
                            // "+ A" followed by "- A" leaves A unselected.
                            if (line.StartsWith("+ ", StringComparison.Ordinal) || line.StartsWith("- ", StringComparison.Ordinal))
                                next[line.Substring(2)] = line[0] == '+';
                        }
                    }

                    _overrides.Clear();
                    foreach (var pair in next) _overrides.Add(pair.Key, pair.Value);
                    LastError = null;
                }
                catch (Exception e) { LastError = e.GetType().Name + ": " + e.Message; }
            }

            /// <summary>
            /// Merges the given entries into a copy of the current overrides. Selected entries are
            /// set to true and unselected ones are removed, while keys for methods not in the
            /// enumeration are kept, so selections for absent mods survive a save.
            /// </summary>
            internal bool Save(IEnumerable<GeneralMethodEntry> entries)
            {
                // The file is written next to the target under a .tmp name and then moved into
                // place, so an interrupted write does not truncate the existing config.
                var temporary = _path + ".tmp";
                try
                {
                    // Working on a copy means a failed write leaves _overrides exactly as it was.
                    var next = new Dictionary<string, bool>(_overrides, StringComparer.Ordinal);
                    foreach (var entry in entries)
                    {
                        if (entry.Selected) next[entry.Key] = true;
                        else next.Remove(entry.Key);
                    }

                    var directory = Path.GetDirectoryName(_path);
                    if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                    var lines = new List<string>
                    {
                        "# Valheim Profiler General Method selection",
                        "# + entry = enabled. Missing methods are disabled by default.",
                        "# Keys use plugin GUIDs, assembly/module names and complete signatures, not metadata tokens or versions.",
                        string.Empty
                    };
                    // Only true pairs are written, sorted ordinally for stable output. A "- " key
                    // read by Reload stays in memory but is dropped from the file.
                    lines.AddRange(next.Where(pair => pair.Value).OrderBy(pair => pair.Key, StringComparer.Ordinal)
                        .Select(pair => "+ " + pair.Key));
                    // UTF-8 without a byte-order mark.
                    File.WriteAllLines(temporary, lines, new UTF8Encoding(false));
                    // File.Replace swaps the temp file over an existing config without keeping a
                    // backup. File.Move is used for the first save, when no config exists yet.
                    if (File.Exists(_path)) File.Replace(temporary, _path, null);
                    else File.Move(temporary, _path);
                    // In-memory overrides change only after the file is in place.
                    _overrides.Clear();
                    foreach (var pair in next) _overrides.Add(pair.Key, pair.Value);
                    LastError = null;
                    return true;
                }
                catch (Exception e)
                {
                    LastError = e.GetType().Name + ": " + e.Message;
                    return false;
                }
                finally
                {
                    // Removes a leftover temp file after any outcome. Errors are swallowed here so
                    // cleanup cannot change Save's return value.
                    try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
                }
            }
        }

        /// <summary>
        /// Combined figures for one mod group in the grouped table.
        /// </summary>
        struct GroupSummary
        {
            internal double Avg1sMsPerFrame;
            internal double Avg1sCallsPerFrame;
            internal double Avg1sAverageCallMs;
            internal RollingMaxSnapshot Max;
        }

        /// <summary>
        /// One in-flight invocation. StartTicks and the accumulated ChildTicks allow the self-time
        /// subtraction the help text describes, and Entry and Node identify where the sample is
        /// recorded.
        /// </summary>
        struct InvocationFrame
        {
            internal long Sequence;
            internal long StartTicks;
            internal long ChildTicks;
            internal long ProfilerPrefixTicks;
            internal GeneralMethodEntry Entry;
            internal CallNode Node;
        }

        /// <summary>
        /// Identifies one in-flight frame by generation, sequence and index. The help text says
        /// session generations invalidate in-flight samples across reset, pause and shutdown.
        /// </summary>
        struct InvocationToken
        {
            internal long Generation;
            internal long Sequence;
            internal int Index;
        }

        /// <summary>
        /// Table columns available for sorting. The help text states that text columns sort
        /// ascending and numeric columns sort descending.
        /// </summary>
        enum TableSortColumn
        {
            Mod,
            AvgMsPerFrame,
            AvgCallsPerFrame,
            AvgCall,
            RawMax,
            SecondMax,
            ThirdMax,
            AboveP99,
            AvgAboveP99,
            P99,
            AboveP95,
            AvgAboveP95,
            P95,
            Samples,
            GcSamples,
            Class,
            Method
        }

        /// <summary>
        /// Sortable columns of the call-tree view.
        /// </summary>
        enum TreeSortColumn
        {
            Inclusive,
            Self,
            Calls,
            RawMax,
            Name
        }

        /// <summary>
        /// While the field is unfocused, the text is reloaded from FrameBudgetTargetFps on every
        /// draw, so outside changes appear; while it is focused, partial input such as "1" on the
        /// way to "144" is kept. Only whole numbers from 1 to 1000 reach the config. Empty text,
        /// "0" or "abc" stay in the box and leave the setting unchanged.
        /// </summary>
        void DrawTargetFpsField()
        {
            GUILayout.Label(new GUIContent("Target FPS:",
                    "Fixed FPS target used by Frame budget. The last one second of accepted measured time and calls is divided by this value; current game FPS is not used."),
                _labelStyle, GUILayout.Width(72f));
            if (GUI.GetNameOfFocusedControl() != "ValheimProfiler.General.TargetFps")
                _targetFpsText = FrameBudgetTargetFps.ToString();
            // The control name must match the string compared above; otherwise the field would be
            // reset on every draw even while focused.
            GUI.SetNextControlName("ValheimProfiler.General.TargetFps");
            var next = GUILayout.TextField(_targetFpsText ?? FrameBudgetTargetFps.ToString(), GUILayout.Width(48f));
            if (next != _targetFpsText)
            {
                _targetFpsText = next;
                // Writes and marks the view dirty only on a real change, so retyping the current
                // value does not rebuild the table.
                if (int.TryParse(next, out var value) && value >= 1 && value <= 1000 && value != _app.Config.FrameBudgetTargetFps.Value)
                {
                    _app.Config.FrameBudgetTargetFps.Value = value;
                    MarkViewDirty();
                }
            }
        }

        /// <summary>
        /// Draws the search box and buttons. Each edit or clear calls FiltersChanged, and the
        /// expand and collapse buttons appear only in grouped mode.
        /// </summary>
        void DrawProfilerFilter()
        {
            Label("Search:", GUILayout.Width(55f));
            var next = GUILayout.TextField(_profilerSearch, GUILayout.ExpandWidth(true));
            if (next != _profilerSearch)
            {
                _profilerSearch = next;
                FiltersChanged();
            }
            if (GUILayout.Button("Clear", GUILayout.Width(65f)))
            {
                _profilerSearch = string.Empty;
                FiltersChanged();
                // Drops keyboard focus so the text field stops showing its own edit buffer and
                // displays the cleared value.
                GUI.FocusControl(null);
            }
            if (_groupByMod && GUILayout.Button("Expand all", GUILayout.Width(85f)))
            {
                // Keys are copied first because assigning through the indexer while enumerating a
                // Dictionary's Keys throws in .NET Framework. Only groups already present in
                // _groupExpanded are affected.
                foreach (var key in _groupExpanded.Keys.ToArray()) _groupExpanded[key] = true;
                MarkViewDirty();
            }
            if (_groupByMod && GUILayout.Button("Collapse all", GUILayout.Width(85f)))
            {
                foreach (var key in _groupExpanded.Keys.ToArray()) _groupExpanded[key] = false;
                MarkViewDirty();
            }
        }

        /// <summary>
        /// Unlike the other setters, this has no equality check, so choosing the current value
        /// still resets all statistics.
        /// </summary>
        void SetIgnoreGcAllocations(bool value)
        {
            _ignoreGcAllocations = value;
            _app.Config.GeneralMethodProfilerIgnoreGcAllocations.Value = value;
            ResetAllStats();
            _status = value
                ? "GC-associated samples are discarded. Statistics reset."
                : "GC-associated samples are included. Statistics reset.";
        }

        /// <summary>
        /// Returns early on an unchanged value so statistics are reset only when the timing mode
        /// really changes, since old samples were measured under the other mode.
        /// </summary>
        void SetExcludeMeasuredNestedCalls(bool value)
        {
            if (_excludeMeasuredNestedCalls == value) return;
            _excludeMeasuredNestedCalls = value;
            _app.Config.GeneralMethodProfilerExcludeMeasuredNestedCalls.Value = value;
            ResetAllStats();
            _status = value
                ? "Measured nested calls are excluded from method/context timings. Statistics reset."
                : "Measured nested calls are included in method/context timings. Statistics reset.";
        }

        /// <summary>
        /// Affects only how instrumentation transitions are scheduled, so statistics are kept and
        /// only the config and status text change.
        /// </summary>
        void SetGradualProfilingStart(bool value)
        {
            if (_gradualProfilingStart == value) return;
            _gradualProfilingStart = value;
            _app.Config.GeneralMethodProfilerGradualProfilingStart.Value = value;
            _status = value
                ? "Gradual instrumentation transitions use the 400 ms frame budget."
                : "Instrumentation transitions run in one Unity frame.";
        }

        /// <summary>
        /// Refreshes the cached rows, computes column layout, then draws the header before deciding
        /// whether rows exist, so the header stays visible above the empty-state message.
        /// </summary>
        void DrawProfilerTab()
        {
            RefreshCachedViewIfNeeded();
            PrepareTableLayout();
            DrawTableHeader();

            var visibleRows = _groupByMod
                ? _cachedGroupedRows.Count
                : _cachedFlatRows.Count;
            if (visibleRows == 0)
            {
                Label("No matching samples. Select methods, start profiling and trigger their execution on the main thread.");
                return;
            }

            // The full content height is reserved as one rect inside the scroll view so the
            // scrollbar reflects every row; DrawTableContent then draws into that rect.
            var contentHeight = CalculateTableContentHeight();
            _profilerScroll = GUILayout.BeginScrollView(_profilerScroll);
            var contentRect = GUILayoutUtility.GetRect(
                _drawContentWidth,
                contentHeight,
                GUILayout.Width(_drawContentWidth),
                GUILayout.Height(contentHeight));
            DrawTableContent(contentRect);
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Draws the fixed help text inside its own scroll position, separate from the table's.
        /// </summary>
        void DrawHelpTab()
        {
            _helpScroll = GUILayout.BeginScrollView(_helpScroll);
            HelpSection("Purpose",
                "General Method Profiler measures synchronous managed methods declared in loaded BepInEx plugin assemblies, only on the Unity main thread. It covers ordinary calls, delegates, events, synchronous RPC handlers, managers and services.",
                "Registered Harmony callbacks and MonoBehaviour messages belong in their dedicated profilers. Plugin dependencies, game, Unity and system assemblies are not scanned. A method called from a worker is ignored before any Unity API or call-stack access.");
            HelpSection("Selection",
                "Methods are disabled by default. Expand a mod, module and class, then select individual methods or use a container checkbox. Bulk selection affects only methods matching the current filters, even when their classes are collapsed. Top-level mod names use normal text by default and become bold when that mod has selected methods, making the profiling set easier to scan.",
                "Show unavailable exposes exclusion reasons. Search and Selected only change the view, not the stored selection. Apply selection saves it and restarts active profiling with fresh data. Start also applies the current selection.",
                "Selection is stored in BepInEx/config/welderel.ValheimProfiler/GeneralMethodSelection.cfg. Stable keys include plugin GUIDs, assembly/module names and full method signatures. Selections for temporarily absent mods are retained.");
            HelpSection("Timing and sorting",
                "The table follows Patch Profiler: Mod, timing statistics, Class, then Class:Method with a Call tree button. Class width fits the longest displayed declaring-class name. Grouped child rows leave the Mod cell empty.",
                "The table uses the shared rolling statistics engine: Frame budget, raw/2nd/3rd maximum, approximate p95/p99, counts and average durations above those boundaries, samples and GC samples. Text columns sort ascending and numeric columns descending; the active header shows the direction. Sort order is saved separately for each view.",
                "Frame budget uses the last one second of accepted measurements but divides measured milliseconds and calls by the configured Target FPS, not by the game's current FPS. This gives every row the same fixed denominator and includes target frames with no call. avg call is total measured time divided by accepted calls and is independent of Target FPS.",
                "Main-table durations are inclusive by default. Enable Exclude nested calls to subtract nested invocations measured by General Method Profiler and the timing-bookkeeping performed around those nested measurements; unselected, unavailable and otherwise uninstrumented calls remain included. Changing the mode resets statistics. A trailing ! marks an isolated high maximum or a high GC-associated sample.",
                "Ignore gc allocations keeps the existing frame-level GC-collection heuristic, not an allocated-byte measurement. A slow sample is associated with GC when collection counters differ from the last frame baseline; the profiler does not try to identify which method triggered the collection. Discarded samples do not affect any method/context timing, count, maximum, percentile or self-time statistic.");
            HelpSection("Call tree",
                "Call tree opens the contexts observed for that method. A context is the entire runtime path. Calls under different parents and recursive levels remain separate; overloads are distinct methods. Choose a context, then navigate to its parent, root or a direct child.",
                "Root and Current describe the real recorded root and selected node. The view also exposes other contexts of the originally selected method. Context totals and self-time summaries cover accepted calls since the last reset; rolling figures use the same 60-second window as the main table.",
                "Self time subtracts measured direct-child durations from the invocation. It still contains uninstrumented work, skipped/capped descendants and profiler overhead; it is not native exclusive CPU time. A rejected GC child is still subtracted from a retained parent's self time.",
                "Only successfully instrumented methods are visible. Calls through unselected code connect the nearest instrumented ancestors; this is not a complete program call graph. A discarded parent can remain as a zero-sample structural node containing retained child samples.");
            HelpSection("Bounds, lifecycle and safety",
                "Call-tree nodes and stack depth are bounded by configuration. At the node cap, existing paths continue to collect and method aggregates remain available for new paths. At the depth cap, deeper calls are omitted from both tree and aggregates and counted in the diagnostics line.",
                "With Gradual start enabled, Start and Pause spread per-method Harmony rebuilds across Unity frames with a 400 ms / 2560-operation backend budget and visible progress. Disable it to process the complete transition in one Unity frame, causing one long freeze instead of incremental progress. One rebuild is indivisible and may exceed either budget. Sampling becomes active only after the full install plan completes; Pause disables sampling before reverse-order removal. Cancel during installation reverses the current install progress back toward zero while rolling back the installed subset. Reset keeps active instrumentation but clears statistics and topology, not safety failures. Session generations invalidate in-flight samples across reset, pause, reconfiguration and shutdown. Recursive calls and exceptions are tracked without replacing or suppressing application exceptions.",
                "The shared safety guard rejects unsupported signatures and profiler/runtime infrastructure. The same MethodBase cannot be instrumented twice across tools. Equal names or Harmony owners in different assemblies are not exclusions. The MonoMod resolver cache is cleared before and after each installation, rollback and removal operation; a reset failure stops further instrumentation.",
                "Methods declared on value types (structs), including static methods and operators, are excluded before any Harmony mutation. This is a conservative policy after a reproduced HSLColor instrumentation failure, not a ban on class methods that return or accept structs. Show unavailable exposes the reason; previously selected excluded methods are also reported in Skipped methods at capture start. Prevented attempts are ordinary exclusions, not installation failures. Their work remains inside an eligible caller's inclusive time.",
                "Skipped methods is yellow for real failures and lists installation/rollback/removal problems first, expected exclusions afterward. Failures only and search filter this report without erasing it. Diagnostics remain available regardless of logging. General / Logging enabled adds compact method failures and grouped safety skips to the ordinary log, with full method details and exceptions in a separate report under BepInEx/config/welderel.ValheimProfiler. Each operation displays at most 10 failure identities and 8 skip groups; omitted details remain in the report. The latest and previous report are retained per operation. When disabled, normal operations log aggregate counts only; uncertain recovery always emits a restart warning. Patch Profiler's separate crash trace setting remains independent.",
                "Failed methods are not retried in this process. Uncertain recovery stops further installation and blocks new Patch/General captures until game restart; Reset stats cannot clear the warning. A successful registration check does not restore scene state or undo early static initialization. The guard reduces identified risks; it cannot make arbitrary runtime detouring risk-free. Inlined calls can remain invisible. Broad selections add substantial instrumentation and observer overhead; narrow the selection to the code under investigation.");
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Bold title, then each paragraph as a wrapped label, then an 8-pixel gap before the next
        /// section.
        /// </summary>
        void HelpSection(string title, params string[] paragraphs)
        {
            HeaderLabel(title);
            foreach (var paragraph in paragraphs)
                GUILayout.Label(paragraph, _helpLabelStyle, GUILayout.ExpandWidth(true));
            GUILayout.Space(8f);
        }

        /// <summary>
        /// Rebuilds styles on first use and whenever GUI.skin changes. Layout metrics and selection
        /// rows are marked dirty because their cached sizes were measured with the old styles.
        /// </summary>
        void EnsureStyles()
        {
            if (_styleSkin == GUI.skin && _labelStyle != null) return;
            _styleSkin = GUI.skin;
            _layoutMetricsDirty = true;
            MarkSelectionRowsDirty();
            _labelStyle = new GUIStyle(GUI.skin.label) { wordWrap = false, clipping = TextClipping.Clip, alignment = TextAnchor.UpperLeft };
            _labelStyle.normal.textColor = _theme.TextColor;
            _headerLabelStyle = new GUIStyle(GUI.skin.label) { wordWrap = false, clipping = TextClipping.Clip, alignment = TextAnchor.UpperLeft, fontStyle = FontStyle.Bold };
            _headerLabelStyle.normal.textColor = _theme.HeaderTextColor;
            _activeHeaderLabelStyle = new GUIStyle(_headerLabelStyle);
            // The active sort header uses a colour halfway between header text and accent. It is
            // set for every state so hovering or pressing the header does not change its colour.
            var activeHeaderColor = Color.Lerp(_theme.HeaderTextColor, _theme.AccentColor, 0.5f);
            _activeHeaderLabelStyle.normal.textColor = activeHeaderColor;
            _activeHeaderLabelStyle.hover.textColor = activeHeaderColor;
            _activeHeaderLabelStyle.active.textColor = activeHeaderColor;
            _activeHeaderLabelStyle.focused.textColor = activeHeaderColor;
            _activeHeaderLabelStyle.onNormal.textColor = activeHeaderColor;
            _activeHeaderLabelStyle.onHover.textColor = activeHeaderColor;
            _activeHeaderLabelStyle.onActive.textColor = activeHeaderColor;
            _activeHeaderLabelStyle.onFocused.textColor = activeHeaderColor;
            _groupLabelStyle = new GUIStyle(_headerLabelStyle) { alignment = TextAnchor.MiddleLeft };
            _helpLabelStyle = new GUIStyle(_labelStyle) { wordWrap = true };
            // Tighter margins and padding than the skin's default button, for buttons that sit
            // inside table rows.
            _compactButtonStyle = new GUIStyle(GUI.skin.button) { margin = new RectOffset(1, 1, 1, 1), padding = new RectOffset(2, 2, 0, 0) };
        }

        /// <summary>
        /// Null text is drawn as an empty label instead of being passed to GUILayout.
        /// </summary>
        void Label(string text, params GUILayoutOption[] options) => GUILayout.Label(text ?? string.Empty, _labelStyle, options);

        void HeaderLabel(string text, params GUILayoutOption[] options) => GUILayout.Label(text ?? string.Empty, _headerLabelStyle, options);
    }
}
