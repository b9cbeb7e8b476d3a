/*
 * Implements the method profiler's discovery, tree header and row drawing, selection handling,
 * shutdown and timing hooks. RefreshMethodList scans the loaded plugin assemblies into type and
 * method entries keyed by module and signature. It keeps earlier choices and marks each method
 * that cannot be timed with a reason. On the main thread, TimingPrefix pushes a frame onto
 * _callStack and returns a token, and TimingFinalizer checks that token against _generation before
 * completing the invocation. DiscardActiveStack and StopProfilingInternal invalidate in-flight
 * tokens by advancing the generation. ResetAllStats clears the analytics state and the tree caches
 * that the drawing methods read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security;
using System.Security.Permissions;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using ValheimProfiler.Core;
using ValheimProfiler.Core.Profiling;

namespace ValheimProfiler.Tools.GeneralMethodProfiler
{
    internal sealed partial class GeneralMethodProfilerTool : IProfilerTool
    {
        /// <summary>
        /// Draws one fixed-height header row. Its cell widths and order must match DrawTreeRow, or
        /// the labels drift away from their columns.
        /// </summary>
        private void DrawTreeHeader()
        {
            Rect row = GUILayoutUtility.GetRect(1f, CurrentHeaderHeight, GUILayout.ExpandWidth(true), GUILayout.Height(CurrentHeaderHeight));
            GUI.BeginGroup(row);
            try
            {
                // Starting at the negative scroll offset shifts the header left by the same amount
                // as the tree body, while the group clips whatever falls outside the row.
                float x = -_treeScroll.x;
                DrawTreeHeaderCell(ref x, _treeNameWidth, "Context / method", "Full runtime path; hover a row to inspect its complete signature.", TreeSortColumn.Name);
                DrawTreeHeaderCell(ref x, _treeNumberWidth, "calls (all)", "Accepted calls in this context since reset.", TreeSortColumn.Calls);
                DrawTreeHeaderCell(ref x, _treeNumberWidth, "total ms", "Inclusive total in this context since reset.", TreeSortColumn.Inclusive);
                DrawTreeHeaderCell(ref x, _treeNumberWidth, "avg ms", "Mean inclusive invocation time since reset.", null);
                DrawTreeHeaderCell(ref x, _treeNumberWidth, "avg self", "Mean self time since reset. Measured direct children are subtracted.", TreeSortColumn.Self);
                DrawTreeHeaderCell(ref x, _treeNumberWidth, "max self", "Largest self duration since reset.", null);
                DrawTreeHeaderCell(ref x, _treeNumberWidth, "last self", "Self duration of the last accepted call.", null);
                DrawTreeHeaderCell(ref x, _treeNumberWidth, "samples 60s", "Accepted samples in the rolling 60-second window.", null);
                DrawTreeHeaderCell(ref x, _treeNumberWidth, "raw max", "Slowest inclusive invocation in the rolling 60-second window.", TreeSortColumn.RawMax);
                DrawTreeHeaderCell(ref x, _treeNumberWidth, "2nd max", "Second-slowest inclusive invocation in the rolling window.", null);
                DrawTreeHeaderCell(ref x, _treeNumberWidth, "3rd max", "Third-slowest inclusive invocation in the rolling window.", null);
                DrawTreeHeaderCell(ref x, _treeNumberWidth, "p95", "Approximate p95 inclusive duration in the rolling window.", null);
                DrawTreeHeaderCell(ref x, _treeNumberWidth, "p99", "Approximate p99 inclusive duration in the rolling window.", null);
                DrawTreeHeaderCell(ref x, _treeNumberWidth, "gc samples", "GC-associated samples in the rolling window; zero when GC samples are discarded.", null);
                DrawTreeHeaderCell(ref x, _treeNumberWidth, "children", "Recorded direct child contexts, including zero-sample structural nodes.", null);
                DrawTreeHeaderCell(ref x, _treeOpenWidth, "Navigate", "Open this context.", null);
            }
            finally
            {
                // EndGroup sits in finally so the IMGUI group stack stays balanced even if drawing
                // a cell throws.
                GUI.EndGroup();
            }
        }

        /// <summary>
        /// A cell with a sort column is drawn as a button and the others as plain labels. Either
        /// way, x moves on by the cell's width so the next cell starts where this one ends.
        /// </summary>
        private void DrawTreeHeaderCell(ref float x, float width, string text, string tooltip, TreeSortColumn? sort = null)
        {
            Rect rect = new Rect(x, 0f, width, CurrentHeaderHeight);
            if (sort.HasValue)
            {
                // The active sort column gets its own style, so the current ordering stays
                // visible.
                if (GUI.Button(rect, new GUIContent(text, tooltip + "\nClick to sort descending."), _treeSortColumn == sort.Value ? _activeHeaderLabelStyle : _headerLabelStyle))
                {
                    _treeSortColumn = sort.Value;
                    // The enum name is written to the config as a string, so the chosen column
                    // persists across sessions.
                    _app.Config.GeneralMethodCallTreeSortColumn.Value = _treeSortColumn.ToString();
                    // Only the tree view is marked dirty here; the sorted rows are rebuilt
                    // wherever that flag is consumed.
                    _treeViewDirty = true;
                }
            }
            else GUI.Label(rect, new GUIContent(text, tooltip), _headerLabelStyle);
            x += width;
        }

        /// <summary>
        /// Negative values are clamped to zero, and invariant culture keeps the decimal point
        /// fixed. For example, -0.0004 prints as "0.000" and 12.34567 prints as "12.346".
        /// </summary>
        private static string FormatSessionMs(double value)
        {
            return Math.Max(0d, value).ToString("0.000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Negative counts print as "0".
        /// </summary>
        private static string FormatSessionCount(long value)
        {
            return Math.Max(0L, value).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Draws the cells in the same order and with the same widths that DrawTreeHeader uses. The
        /// last cell is an Open button that navigates into the row's node.
        /// </summary>
        private void DrawTreeRow(TreeNodeView view, Rect rect)
        {
            float x = rect.x;
            // With no node selected, the row shows the full path; inside a selected node it shows
            // only the method's display name. The full node path is always available as the
            // tooltip.
            string name = _treeSelectedNode == null ? view.Path : GetMethodDisplayName(view.Node.Entry);
            DrawCell(ref x, rect.y, _treeNameWidth, rect.height, name, _labelStyle, BuildNodePath(view.Node, true));
            DrawCell(ref x, rect.y, _treeNumberWidth, rect.height, FormatSessionCount(view.Calls), _labelStyle);
            DrawCell(ref x, rect.y, _treeNumberWidth, rect.height, FormatSessionMs(view.InclusiveMs), _labelStyle);
            // Averages are guarded against zero calls. For example, 12.5 ms over 5 calls shows
            // 2.5, and 0 calls shows 0.
            DrawCell(ref x, rect.y, _treeNumberWidth, rect.height, FormatMs(view.Calls > 0 ? view.InclusiveMs / view.Calls : 0d), _labelStyle);
            DrawCell(ref x, rect.y, _treeNumberWidth, rect.height, FormatMs(view.Calls > 0 ? view.SelfMs / view.Calls : 0d), _labelStyle);
            DrawCell(ref x, rect.y, _treeNumberWidth, rect.height, FormatMs(view.MaxSelfMs), _labelStyle);
            DrawCell(ref x, rect.y, _treeNumberWidth, rect.height, FormatMs(view.LastSelfMs), _labelStyle);
            // The rolling-window columns all come from one MaxSnapshot, so they describe the same
            // window.
            RollingMaxSnapshot snapshot = view.Snapshot.MaxSnapshot;
            DrawCell(ref x, rect.y, _treeNumberWidth, rect.height, FormatCount(snapshot.WindowSampleCount), _labelStyle);
            DrawCell(ref x, rect.y, _treeNumberWidth, rect.height, FormatRawMax(snapshot), _labelStyle);
            DrawCell(ref x, rect.y, _treeNumberWidth, rect.height, FormatMs(snapshot.SecondMaxMs), _labelStyle);
            DrawCell(ref x, rect.y, _treeNumberWidth, rect.height, FormatMs(snapshot.ThirdMaxMs), _labelStyle);
            DrawCell(ref x, rect.y, _treeNumberWidth, rect.height, FormatMs(snapshot.P95Ms), _labelStyle);
            DrawCell(ref x, rect.y, _treeNumberWidth, rect.height, FormatMs(snapshot.P99Ms), _labelStyle);
            DrawCell(ref x, rect.y, _treeNumberWidth, rect.height, FormatCount(snapshot.GcSampleCount), _labelStyle);
            DrawCell(ref x, rect.y, _treeNumberWidth, rect.height, FormatCount(view.Node.Children.Count), _labelStyle);
            if (GUI.Button(InsetButtonRect(new Rect(x, rect.y, _treeOpenWidth, rect.height)), "Open", _compactButtonStyle)) SelectTreeNode(view.Node);
        }

        /// <summary>
        /// Rebuilds the method catalogue. It first stops and removes any instrumentation, then
        /// scans each plugin assembly's types and declared methods, and finally swaps in the new
        /// lists in one block. Failures on single assemblies, types or methods are counted and
        /// logged without stopping the scan; any other exception ends in a "Discovery failed"
        /// status.
        /// </summary>
        private void RefreshMethodList()
        {
            // A rescan is refused while profiling is active.
            if (_profilingActive) return;
            _listReady = false;
            using (InstrumentationLog.Operation operation = _instrumentationLog.BeginOperation("Discovery"))
            {
                try
                {
                    // If hook removal cannot be verified, discovery stops here, its log line says
                    // it did not run, and _listReady stays false.
                    if (!StopProfilingInternal(false)) { operation.Summary("Not run. " + _status, true); return; }
                    _status = "Scanning BepInEx plugin assemblies...";
                    // Current checkbox states are kept by key, so a rescan does not lose choices
                    // the user has not saved yet.
                    Dictionary<string, bool> previousSelection = _methodsByKey.ToDictionary(pair => pair.Key, pair => pair.Value.Selected, StringComparer.Ordinal);
                    _selectionPolicy.Reload();
                    InstrumentationCatalog catalog = InstrumentationCatalog.Capture();
                    // An incomplete catalog is thrown into the outer catch, so it ends in a
                    // discovery failure rather than a partial list.
                    if (!catalog.IsComplete) throw new InvalidOperationException("Harmony ownership discovery failed: " + catalog.Error);
                    // Plugins are grouped by assembly, so an assembly with several plugins is
                    // scanned once. Ordinal ordering makes the listing stable from one scan to the
                    // next.
                    IGrouping<Assembly, BepInEx.PluginInfo>[] assemblies = BepInEx.Bootstrap.Chainloader.PluginInfos.Values.Where(plugin => plugin?.Instance != null).GroupBy(plugin => plugin.Instance.GetType().Assembly).OrderBy(group => group.Key.GetName().Name, StringComparer.Ordinal).ToArray();
                    List<MethodTypeEntry> types = new List<MethodTypeEntry>();
                    int assemblyFailures = 0, typeFailures = 0, methodFailures = 0;
                    foreach (IGrouping<Assembly, BepInEx.PluginInfo> pluginGroup in assemblies)
                    {
                        Assembly assembly = pluginGroup.Key;
                        // Skips the profiler's own assembly, dynamic assemblies and infrastructure
                        // assemblies.
                        if (assembly == typeof(ValheimProfilerPlugin).Assembly || assembly.IsDynamic || InstrumentationSafety.IsInfrastructureAssembly(assembly)) continue;
                        string assemblyName = assembly.GetName().Name;
                        // GUIDs are sorted before joining, so plugins "b" and "a" in one assembly
                        // always give the id "a+b".
                        string groupId = string.Join("+", pluginGroup.Select(plugin => plugin.Metadata.GUID).OrderBy(guid => guid, StringComparer.Ordinal));
                        string groupName = string.Join(", ", pluginGroup.Select(plugin => plugin.Metadata.Name).Distinct().OrderBy(name => name, StringComparer.Ordinal));
                        Type[] discoveredTypes;
                        // On a partial load, the types that did load are kept and one assembly
                        // failure is counted. Any other error skips the whole assembly.
                        try { discoveredTypes = assembly.GetTypes(); }
                        catch (ReflectionTypeLoadException loadError) { discoveredTypes = loadError.Types.Where(type => type != null).ToArray(); assemblyFailures++; operation.MetadataFailure("Assembly: " + assemblyName, "Partially loaded assembly", loadError); }
                        catch (Exception error) { assemblyFailures++; operation.MetadataFailure("Assembly: " + assemblyName, "Could not inspect assembly", error); continue; }
                        foreach (Type type in discoveredTypes.OrderBy(item => item.FullName, StringComparer.Ordinal))
                        {
                            MethodTypeEntry typeEntry = new MethodTypeEntry { Type = type, TypeName = type.FullName ?? type.Name, GroupId = groupId + "|" + assemblyName, GroupName = groupName, AssemblyName = assemblyName, ModuleName = type.Module.ScopeName, ModuleKey = groupId + "|" + assemblyName + "|" + type.Module.ScopeName };
                            MethodInfo[] methods;
                            // DeclaredOnly lists each method only under the type that declares it,
                            // not again under derived types.
                            try { methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly); }
                            catch (Exception error) { typeFailures++; operation.MetadataFailure(assemblyName + " :: " + typeEntry.TypeName, "Could not inspect class", error); continue; }
                            foreach (MethodInfo method in methods)
                            {
                                try
                                {
                                    string signature = InstrumentationSafety.GetSignature(method);
                                    // The key joins the group, assembly, module and signature. It
                                    // identifies the method for saved selections and in
                                    // _methodsByKey.
                                    string key = typeEntry.ModuleKey + "|" + signature;
                                    // Methods that cannot be timed are still listed, carrying the
                                    // reason in their tooltip.
                                    string unsupportedReason = GetGeneralUnsupportedReason(method, catalog);
                                    string displayName = method.Name + "(" + string.Join(", ", method.GetParameters().Select(parameter => InstrumentationSafety.GetTypeName(parameter.ParameterType))) + ")";
                                    string tooltip = assemblyName + " / " + type.Module.ScopeName + "\n" + signature;
                                    if (unsupportedReason != null) tooltip += "\nUnavailable: " + unsupportedReason;
                                    // A selection from before the rescan wins; only methods new to
                                    // this scan take their default from the selection policy.
                                    GeneralMethodEntry entry = new GeneralMethodEntry { TypeEntry = typeEntry, Method = method, Key = key, DisplayName = displayName, TableDisplayName = type.Name + ":" + displayName, Tooltip = tooltip, SearchText = groupName + " " + groupId + " " + assemblyName + " " + type.Module.ScopeName + " " + signature, UnsupportedReason = unsupportedReason, Selected = previousSelection.TryGetValue(key, out bool selected) ? selected : _selectionPolicy.Resolve(key) };
                                    typeEntry.Methods.Add(entry);
                                }
                                catch (Exception error) { methodFailures++; _safetyReport.Failure(method, "Could not inspect method", error, false); operation.MethodFailure(method, "Could not inspect method", error); }
                            }
                            typeEntry.Methods.Sort((left, right) => string.CompareOrdinal(left.DisplayName, right.DisplayName));
                            // Types that end up with no inspectable methods are dropped from the
                            // list.
                            if (typeEntry.Methods.Count > 0) types.Add(typeEntry);
                        }
                    }
                    // ResetAllStats runs before the collections are replaced, so it clears the
                    // contexts of the old entries still held in _methodsByKey.
                    ResetAllStats();
                    _measuredEntries.Clear();
                    _types.Clear();
                    _types.AddRange(types);
                    _methodsByKey.Clear();
                    // Dictionary.Add throws on a duplicate key, and the outer catch then reports
                    // it as a discovery failure.
                    foreach (MethodTypeEntry item in types) foreach (GeneralMethodEntry entry in item.Methods) _methodsByKey.Add(entry.Key, entry);
                    _selectionGroupExpanded.Clear();
                    ExpandPathsToSelected();
                    _listReady = true;
                    _selectedMethodCount = _methodsByKey.Values.Count(entry => entry.Selected);
                    // GroupId includes the assembly name, so counting distinct GroupIds counts
                    // assemblies.
                    _status = string.Format("List ready. Assemblies: {0}. ", types.Select(type => type.GroupId).Distinct().Count()) + string.Format("Classes: {0}. Methods: {1}. ", types.Count, _methodsByKey.Count) + string.Format("Available: {0}.", _methodsByKey.Values.Count(entry => entry.UnsupportedReason == null));
                    if (assemblyFailures > 0 || typeFailures > 0 || methodFailures > 0) { string metadataStatus = string.Format("Metadata failures: {0} assemblies, {1} classes, {2} methods.", assemblyFailures, typeFailures, methodFailures); _status += " " + metadataStatus; operation.Summary(metadataStatus, true); }
                    if (_selectionPolicy.LastError != null) _status += " Selection file read failed: " + _selectionPolicy.LastError;
                    MarkSelectionRowsDirty();
                    MarkViewDirty();
                }
                catch (Exception error)
                {
                    _status = "Discovery failed: " + error.GetType().Name + ": " + error.Message;
                    _safetyReport.Failure(null, "Discovery failed", error, false);
                    operation.Failure("Discovery failed", error, false);
                }
            }
        }

        /// <summary>
        /// Returns the first reason that applies, or null when the method can be timed. Harmony
        /// callbacks and MonoBehaviour messages are sent to the other profilers. Async and iterator
        /// methods are excluded because their entry call does not cover the work.
        /// </summary>
        private static string GetGeneralUnsupportedReason(MethodInfo method, InstrumentationCatalog catalog)
        {
            string reason = InstrumentationSafety.GetUnsupportedReason(method);
            if (reason != null) return reason;
            if (catalog.IsPatchCallback(method)) return "Registered Harmony callback; use Patch Profiler.";
            IList<CustomAttributeData> custom = method.GetCustomAttributesData();
            if (custom.Any(attribute => HarmonyCallbackAttributes.Contains(attribute.AttributeType.FullName))) return "Harmony callback or patch infrastructure; use Patch Profiler.";
            // A method with a conventional callback name is excluded only when its declaring class
            // carries HarmonyPatch; the same name on other classes stays available.
            if (HarmonyCallbackNames.Contains(method.Name) && method.DeclaringType.GetCustomAttributesData().Any(attribute => attribute.AttributeType.FullName == "HarmonyLib.HarmonyPatch")) return "Conventional Harmony patch callback; use Patch Profiler.";
            if (typeof(MonoBehaviour).IsAssignableFrom(method.DeclaringType) && UnityMessageNames.Contains(method.Name)) return "MonoBehaviour message; use the dedicated MonoBehaviour profilers.";
            // Catches the kickoff methods that the compiler marks with a state-machine attribute.
            if (custom.Any(attribute => attribute.AttributeType.FullName == "System.Runtime.CompilerServices.AsyncStateMachineAttribute" || attribute.AttributeType.FullName == "System.Runtime.CompilerServices.IteratorStateMachineAttribute")) return "Async/iterator entry methods do not represent one synchronous invocation.";
            Type declaringType = method.DeclaringType;
            Type[] interfaces = declaringType.GetInterfaces();
            bool asyncStateMachine = interfaces.Any(type => type.FullName == "System.Runtime.CompilerServices.IAsyncStateMachine");
            // An IEnumerator type counts as a generated iterator only if its name contains '<' or
            // it is marked CompilerGenerated, so hand-written enumerators stay selectable.
            bool iterator = interfaces.Any(type => type.FullName == "System.Collections.IEnumerator") && (declaringType.Name.IndexOf('<') >= 0 || declaringType.GetCustomAttributesData().Any(attribute => attribute.AttributeType.FullName == "System.Runtime.CompilerServices.CompilerGeneratedAttribute"));
            if (asyncStateMachine || iterator) return "Compiler-generated async/iterator state machines are excluded.";
            return null;
        }

        /// <summary>
        /// An empty or whitespace search matches every entry. Otherwise the trimmed text is
        /// searched case-insensitively anywhere in SearchText.
        /// </summary>
        private static bool MatchesEntry(GeneralMethodEntry entry, string search)
        {
            return string.IsNullOrWhiteSpace(search) || entry.SearchText.IndexOf(search.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void StartProfiling()
        {
            BeginStartProfiling();
        }

        /// <summary>
        /// Clears the dirty flag only after a successful save; on failure it reports the policy's
        /// error and returns false.
        /// </summary>
        private bool SaveSelection()
        {
            if (!_selectionPolicy.Save(_methodsByKey.Values))
            {
                _status = "Selection could not be saved: " + _selectionPolicy.LastError;
                _logger.LogWarning(_status);
                return false;
            }
            _selectionDirty = false;
            return true;
        }

        /// <summary>
        /// A failed save aborts without touching the hooks. While profiling, the active hooks are
        /// handed to BeginStopProfiling. Otherwise the stats are cleared, so the new selection
        /// starts from empty data.
        /// </summary>
        private void ApplySelection()
        {
            if (IsTransitioning) { _status = "Wait for the current instrumentation operation to finish."; return; }
            if (!SaveSelection()) return;
            if (_profilingActive) BeginStopProfiling(false, true);
            else { ResetAllStats(); _status = "Selection saved. Start profiling to collect data."; }
            MarkSelectionRowsDirty();
        }

        private void StopProfiling()
        {
            BeginStopProfiling(true, false);
            MarkViewDirty();
        }

        /// <summary>
        /// Removes hooks synchronously, without the staged transition. It returns false when
        /// removal was not verified or a restart is required, and in that case the status shows the
        /// restart message.
        /// </summary>
        private bool StopProfilingInternal(bool freezeData)
        {
            AbortTransitionForSynchronousCleanup();
            bool wasProfiling = _profilingActive;
            // The active flag is cleared before removal, so any hook still firing returns at its
            // early checks.
            _profilingActive = false;
            DiscardActiveStack();
            bool cleanupSucceeded = true;
            if (_instrumentation.HasPending)
            {
                using (InstrumentationLog.Operation operation = _instrumentationLog.BeginOperation("Removal"))
                {
                    try
                    {
                        InstrumentationSession.CleanupResult cleanup = _instrumentation.RemoveAll(operation);
                        cleanupSucceeded = cleanup.Verified;
                        operation.Summary(cleanup.Summary, !cleanupSucceeded);
                    }
                    catch (Exception error)
                    {
                        cleanupSucceeded = false;
                        _safetyReport.Failure(null, "Removal interrupted", error, true);
                        operation.Failure("Removal interrupted", error, false);
                        // An interrupted removal leaves the state unknown, so a restart is
                        // demanded.
                        _instrumentation.RequireRestart(null, "Removal did not complete.");
                    }
                }
            }
            _runtimeEntries.Clear();
            // Data is frozen only when a live session is stopped and the caller asked for it.
            if (wasProfiling && freezeData) FreezeGeneralDataNow();
            // Even a verified cleanup counts as failed once a restart is required.
            cleanupSucceeded &= !_app.InstrumentationSafety.RestartRequired;
            if (!cleanupSucceeded) _status = _app.InstrumentationSafety.RestartMessage;
            return cleanupSucceeded;
        }

        private void ResetAllStats()
        {
            DiscardActiveStack();
            // Queues, contexts and roots are cleared under the analytics lock, so processing never
            // sees them half-cleared.
            lock (_analyticsProcessingLock)
            {
                ClearAnalyticsQueues();
                foreach (GeneralMethodEntry entry in _methodsByKey.Values)
                {
                    entry.Contexts.Clear();
                    // During profiling or a transition, existing Stat objects are reset in place,
                    // so methods hooked by a start in progress keep theirs; when idle, they are
                    // dropped.
                    if (_profilingActive || IsTransitioning) entry.Stat?.Reset();
                    else entry.Stat = null;
                }
                _roots.Clear();
                _treeNodeCount = 0;
            }
            _treeSelectedMethod = null;
            _treeSelectedNode = null;
            _treeContexts.Clear();
            _treeChildren.Clear();
            _treeRootView = null;
            _treeCurrentView = null;
            _treeLimitHits = _depthLimitHits = _stackMismatches = 0L;
            _hookFailures = _ignoredGcSamples = 0L;
            _statsFrozen = false;
            MarkViewDirty();
        }

        /// <summary>
        /// Clears the frames in use and advances the generation. Any token issued before this point
        /// no longer matches, and TimingFinalizer ignores it.
        /// </summary>
        private void DiscardActiveStack()
        {
            if (_callStack != null && _stackDepth > 0) Array.Clear(_callStack, 0, _stackDepth);
            _stackDepth = 0;
            _generation = Interlocked.Increment(ref _sessionEpoch);
        }

        /// <summary>
        /// Runs before each hooked method. It records a frame on _callStack and passes a token to
        /// the finalizer through __state. A default token, with Sequence 0, means nothing was
        /// recorded.
        /// </summary>
        private static void TimingPrefix(MethodBase __originalMethod, ref InvocationToken __state)
        {
            __state = default;
            // Only main-thread calls are timed; _callStack is not shared across threads.
            if (Thread.CurrentThread.ManagedThreadId != _mainThreadId) return;
            GeneralMethodProfilerTool tool = _instance;
            // When nested measured calls are excluded and a measured frame is open, the timestamp
            // is taken before any checks, so the prefix's own cost can be charged to the parent.
            long profilerStart = tool != null && tool._excludeMeasuredNestedCalls && tool._stackDepth > 0 ? Stopwatch.GetTimestamp() : 0L;
            // _insideHook stops reentrant timing of methods called by the profiler's own
            // bookkeeping.
            if (tool == null || !tool._profilingActive || tool._app.InstrumentationSafety.RestartRequired || tool._insideHook) return;
            tool._insideHook = true;
            try
            {
                if (!tool._runtimeEntries.TryGetValue(__originalMethod, out GeneralMethodEntry entry)) return;
                // Once the stack is full, the call runs untimed and only the depth-limit counter
                // grows.
                if (tool._stackDepth >= tool._callStack.Length) { tool._depthLimitHits++; return; }
                int index = tool._stackDepth;
                CallNode parent = index > 0 ? tool._callStack[index - 1].Node : null;
                // A child of a frame that has no node also gets no node, but it still gets a frame
                // so the stack stays paired.
                CallNode node = index > 0 && parent == null ? null : tool.GetOrCreateNode(entry, parent);
                long sequence = ++tool._nextSequence;
                tool._callStack[index] = new InvocationFrame { Entry = entry, Node = node, Sequence = sequence };
                tool._stackDepth++;
                __state = new InvocationToken { Generation = tool._generation, Sequence = sequence, Index = index };
                // StartTicks is taken after all bookkeeping, so it is left out of the method's
                // time. ProfilerPrefixTicks is the gap: a profilerStart of 1000 and a start of
                // 1040 record 40.
                long started = Stopwatch.GetTimestamp();
                tool._callStack[index].StartTicks = started;
                if (profilerStart > 0) tool._callStack[index].ProfilerPrefixTicks = Math.Max(0L, started - profilerStart);
            }
            catch { tool._hookFailures++; tool.DiscardActiveStack(); __state = default; }
            finally { tool._insideHook = false; }
        }

        /// <summary>
        /// Completes the invocation named by the token. Afterwards it can add the finalizer's own
        /// time to the frame left on top of the stack.
        /// </summary>
        private static void TimingFinalizer(ref InvocationToken __state)
        {
            InvocationToken token = __state;
            // __state is cleared before any return, so the token is used at most once.
            __state = default;
            if (token.Sequence == 0L) return;
            GeneralMethodProfilerTool tool = _instance;
            bool measureOverhead = tool != null && tool._excludeMeasuredNestedCalls;
            // The timestamp is taken before the thread and state checks when exclusion is on, so
            // those checks are counted as overhead too.
            long finalizerStart = measureOverhead ? Stopwatch.GetTimestamp() : 0L;
            if (Thread.CurrentThread.ManagedThreadId != _mainThreadId) return;
            // A generation mismatch means the stack was discarded since the prefix ran, and the
            // frame at token.Index is no longer this call's.
            if (tool == null || !tool._profilingActive || tool._app.InstrumentationSafety.RestartRequired || tool._insideHook || token.Generation != tool._generation) return;
            if (!measureOverhead) finalizerStart = Stopwatch.GetTimestamp();
            tool._insideHook = true;
            try { tool.CompleteInvocation(token, finalizerStart); }
            catch { tool._hookFailures++; tool.DiscardActiveStack(); }
            finally
            {
                tool._insideHook = false;
                if (measureOverhead && tool._stackDepth > 0)
                {
                    long finished = Stopwatch.GetTimestamp();
                    // Whatever frame is on top after completion gets the finalizer's cost added to
                    // ChildTicks. For example, a start of 5000 and a finish of 5030 add 30 ticks.
                    tool._callStack[tool._stackDepth - 1].ChildTicks += Math.Max(0L, finished - finalizerStart);
                }
            }
        }
    }
}
