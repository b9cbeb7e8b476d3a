/*
 * Closes timed method invocations into rolling statistics and call-context trees, draws the
 * method-selection tab, and sizes the columns of the profiler tables. When a call ends,
 * CompleteInvocation pops its frame off the shared _callStack and credits its time to the caller's
 * frame. It then feeds the result through AddSample into the method's statistic and, when the
 * frame has a node, into that node's statistic and totals. On the selection side, filter,
 * selection and expansion changes only mark the rows dirty. RebuildSelectionRowsIfNeeded then
 * flattens the group, module, type and method hierarchy into _selectionRows, and DrawSelectionTab
 * draws only the rows in view. PrepareTableLayout caches its column widths until the window width,
 * view, grouping or skin changes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ValheimProfiler.Core;
using ValheimProfiler.Core.Profiling;
using ValheimProfiler.UI;
using HarmonyLib;
using BepInEx;
using UnityEngine;
using Debug = UnityEngine.Debug;
using System;
using System.Reflection;
using System.Text.RegularExpressions;

namespace ValheimProfiler.Tools.GeneralMethodProfiler
{
    internal sealed partial class GeneralMethodProfilerTool : IProfilerTool
    {
        /// <summary>
        /// Children are keyed by method entry, so each method gets at most one node under a given
        /// parent. The lookup runs before the node limit check, so existing contexts are still
        /// returned once the tree is full. New nodes get Id equal to the running count plus one, so
        /// ids start at 1. When the limit is reached, the method counts the hit and returns null.
        /// </summary>
        private CallNode GetOrCreateNode(GeneralMethodEntry entry, CallNode parent)
        {
            var children = parent == null ? _roots : parent.Children;
            if (children.TryGetValue(entry, out var existing)) return existing;
            if (_treeNodeCount >= _maxTreeNodes) { _treeLimitHits++; return null; }
            var node = new CallNode {
                Id=_treeNodeCount + 1, Entry=entry, Parent=parent,
                Depth=parent == null ? 0 : parent.Depth + 1, Root=parent != null ? parent.Root : null
            };
            // A node without a parent is its own root, and every descendant copies the root from
            // its parent.
            if (node.Root == null) node.Root = node;
            children.Add(entry, node);
            // Contexts collects every tree node in which this method appears.
            entry.Contexts.Add(node);
            _treeNodeCount++;
            return node;
        }

        /// <summary>
        /// The token must describe the top of the stack: its index must be depth minus one and its
        /// sequence must match that slot. For example, at depth 3 only index 2 passes. Any other
        /// token is counted as a mismatch and the whole active stack is discarded.
        /// </summary>
        private void CompleteInvocation(InvocationToken token, long endTicks)
        {
            int tokenDepth = token.Index;
            if (tokenDepth != _stackDepth - 1 || tokenDepth < 0 || _callStack[tokenDepth].Sequence != token.Sequence)
            { _stackMismatches++; DiscardActiveStack(); return; }
            InvocationFrame frame = _callStack[tokenDepth];
            // Clearing the slot drops the frame's references before the depth shrinks.
            _callStack[tokenDepth] = default;
            _stackDepth--;
            // Negative spans are clamped to zero.
            long ticks = Math.Max(0L, endTicks - frame.StartTicks);
            // The parent is charged for this call's elapsed ticks plus the profiler prefix ticks
            // recorded for it, so measurement overhead is kept out of the parent's self time as
            // well as the child's time.
            if (_stackDepth > 0) _callStack[_stackDepth - 1].ChildTicks += ticks + Math.Max(0L, frame.ProfilerPrefixTicks);
            double elapsedMs = ticks * MsPerTick;
            // Self time is elapsed minus measured children. For example, 1000 elapsed ticks with
            // 300 child ticks gives 700 net ticks.
            long netTicks = Math.Max(0L, ticks - frame.ChildTicks);
            double selfMs = netTicks * MsPerTick;
            // The per-method and per-node statistics record self or inclusive time according to
            // this setting, but the node totals below always keep both.
            double recordedMs = _excludeMeasuredNestedCalls ? selfMs : elapsedMs;
            // Only calls of at least 1 ms are checked. A sample is flagged when any of the three
            // generation counts differs from the last observed values.
            bool coincidentGc = elapsedMs >= GcCheckMinSampleMs && (GC.CollectionCount(0) != _lastObservedGc0 || GC.CollectionCount(1) != _lastObservedGc1 || GC.CollectionCount(2) != _lastObservedGc2);
            // A skipped sample updates neither statistic nor the node counters, although the
            // parent frame has already been credited with its ticks.
            if (coincidentGc && _ignoreGcAllocations) { _ignoredGcSamples++; return; }
            int frameCount = Time.frameCount; float now = Time.realtimeSinceStartup; SetCurrentRealtime(now);
            AddSample(frame.Entry.Stat, recordedMs, frameCount, now, coincidentGc);
            // Frames without a node, for example because the tree limit was hit, only update the
            // method statistic.
            if (frame.Node == null) return;
            var node = frame.Node;
            if (node.Stat == null) node.Stat = new RollingProfilerStat(true);
            AddSample(node.Stat, recordedMs, frameCount, now, coincidentGc);
            node.Calls++; node.InclusiveMs += elapsedMs; node.SelfMs += selfMs; node.LastSelfMs = selfMs; node.MaxSelfMs = Math.Max(node.MaxSelfMs, selfMs);
        }

        /// <summary>
        /// A null statistic is ignored. Analytics work is queued only when Add returns true.
        /// </summary>
        private void AddSample(RollingProfilerStat stat, double milliseconds, int frame, float now, bool gcSample)
        { if (stat != null && stat.Add(milliseconds, frame, now, gcSample)) QueueAnalyticsWork(stat); }

        private void DrawSelectionTab()
        {
            GUILayout.BeginHorizontal();
            // The incoming enabled state is saved so each button group can narrow it and it can be
            // restored afterwards.
            bool wasEnabled = GUI.enabled;
            bool controlsEnabled = wasEnabled && !IsTransitioning;
            // The list can only be loaded or refreshed while profiling is inactive and no
            // transition is running.
            GUI.enabled = controlsEnabled && !_profilingActive;
            if (GUILayout.Button(new GUIContent(_listReady ? "Refresh list" : "Load list", "Inspect only loaded BepInEx plugin assemblies. Current selections are preserved by complete method signature."), GUILayout.Width(100f))) RefreshMethodList();
            GUI.enabled = controlsEnabled;
            if (GUILayout.Button(new GUIContent("Enable visible", "Select all available methods matching the current filters, including collapsed classes."), GUILayout.Width(110f))) SetFilteredSelection(true);
            if (GUILayout.Button(new GUIContent("Disable visible", "Deselect only methods matching the current filters."), GUILayout.Width(110f))) SetFilteredSelection(false);
            if (GUILayout.Button(new GUIContent("Disable all", "Clear all selections, including hidden methods. No methods are selected by default."), GUILayout.Width(95f))) { foreach (var entry in _methodsByKey.Values) entry.Selected=false; SelectionChanged(); }
            // Apply is only clickable when the selection differs from the saved one.
            GUI.enabled = controlsEnabled && _selectionDirty;
            if (GUILayout.Button(new GUIContent("Apply selection", "Save the selection. Restart active profiling with fresh statistics and call contexts."), _selectionDirty ? _theme.AccentButtonStyle : GUI.skin.button, GUILayout.Width(130f))) ApplySelection();
            GUI.enabled = wasEnabled;
            GUILayout.FlexibleSpace(); Label("Selected: " + _selectedMethodCount, GUILayout.Width(115f));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            bool selectedOnly = ProfilerGui.ToggleLayout(_theme, _selectedOnly, new GUIContent("Selected only", "View filter only; hidden selections are retained."), 115f, _labelStyle);
            bool showUnavailable = ProfilerGui.ToggleLayout(_theme, _showUnavailable, new GUIContent("Show unavailable", "Show excluded methods and their reasons. Unsafe methods cannot be enabled."), 145f, _labelStyle);
            // Both toggles are read first so a change to either calls FiltersChanged only once.
            if (selectedOnly != _selectedOnly || showUnavailable != _showUnavailable) { _selectedOnly = selectedOnly; _showUnavailable = showUnavailable; FiltersChanged(); }
            if (GUILayout.Button("Expand all", GUILayout.Width(90f))) SetSelectionExpansion(true);
            if (GUILayout.Button("Collapse all", GUILayout.Width(90f))) SetSelectionExpansion(false);
            GUILayout.FlexibleSpace(); if (_selectionDirty) GUILayout.Label("Selection has changed", _theme.AccentLabelStyle);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal(); Label("Search:", GUILayout.Width(55f));
            string search = GUILayout.TextField(_search, GUILayout.ExpandWidth(true));
            if (search != _search) { _search=search; FiltersChanged(); }
            if (GUILayout.Button("Clear", GUILayout.Width(65f))) { _search=string.Empty; FiltersChanged(); GUI.FocusControl(null); }
            GUILayout.EndHorizontal();
            // Rows must be rebuilt before the row count is used to size the scroll content.
            RebuildSelectionRowsIfNeeded();
            float rowHeight = CurrentRowHeight;
            _selectionScroll = GUILayout.BeginScrollView(_selectionScroll, false, true);
            // The content is at least one row tall, so an empty list still reserves space.
            float contentHeight = Mathf.Max(rowHeight, _selectionRows.Count * rowHeight);
            var region = GUILayoutUtility.GetRect(_selectionContentWidth, contentHeight, GUILayout.Width(_selectionContentWidth), GUILayout.Height(contentHeight));
            // Only visible rows are drawn, with a margin of three rows above and extra rows below.
            // For example, with 20 px rows, a scroll of 400 and a 600 px window, first is 17 and
            // last is 17 plus 30 plus 6, which is 53, capped at the row count.
            int first = Mathf.Max(0, Mathf.FloorToInt(_selectionScroll.y / rowHeight) - 3);
            int last = Mathf.Min(_selectionRows.Count, first + Mathf.CeilToInt(MainWindowHeight / rowHeight) + 6);
            for (int i=first;i<last;i++) DrawSelectionRow(_selectionRows[i], new Rect(region.x, region.y + i * rowHeight, region.width, rowHeight));
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Unavailable methods are hidden unless Show unavailable is on, but selected ones always
        /// stay visible so they can be cleared.
        /// </summary>
        private bool PassesSelectionFilters(GeneralMethodEntry entry) => (!_selectedOnly || entry.Selected) && (_showUnavailable || entry.UnsupportedReason == null || entry.Selected) && MatchesEntry(entry, _search);
        /// <summary>
        /// Both scroll positions are reset, and a persist time 0.75 s ahead is recorded in
        /// _saveFiltersAt.
        /// </summary>
        private void FiltersChanged() { _selectionScroll=Vector2.zero; _profilerScroll=Vector2.zero; _filtersDirty=true; _saveFiltersAt=Time.realtimeSinceStartup+.75f; MarkSelectionRowsDirty(); MarkViewDirty(); }
        /// <summary>
        /// The flag is cleared before writing, so repeated calls write the config values only once
        /// per change.
        /// </summary>
        private void PersistFilters() { if (!_filtersDirty) return; _filtersDirty=false; _app.Config.GeneralMethodSelectionSearch.Value=_search; _app.Config.GeneralMethodProfilerSearch.Value=_profilerSearch; _app.Config.GeneralMethodSelectedOnly.Value=_selectedOnly; _app.Config.GeneralMethodShowUnavailable.Value=_showUnavailable; }
        /// <summary>
        /// The count is taken over all methods, including hidden ones.
        /// </summary>
        private void SelectionChanged() { _selectionDirty=true; _selectedMethodCount=_methodsByKey.Values.Count(entry=>entry.Selected); MarkSelectionRowsDirty(); }
        /// <summary>
        /// The matches are copied to an array first. Enabling skips unavailable methods, while
        /// disabling clears every match, unavailable ones included.
        /// </summary>
        private void SetFilteredSelection(bool selected) { foreach (var entry in _methodsByKey.Values.Where(PassesSelectionFilters).ToArray()) if (!selected || entry.UnsupportedReason == null) entry.Selected=selected; if (selected) ExpandPathsToSelected(); SelectionChanged(); }
        /// <summary>
        /// Marks the group, module and type expanded for every type that has at least one selected
        /// method.
        /// </summary>
        private void ExpandPathsToSelected() { foreach (var type in _types) { if (!type.Methods.Any(entry=>entry.Selected)) continue; _selectionGroupExpanded["group:"+type.GroupId]=true; _selectionGroupExpanded["module:"+type.ModuleKey]=true; type.Expanded=true; } MarkSelectionRowsDirty(); }
        /// <summary>
        /// Only types with at least one method passing the current filters are affected.
        /// </summary>
        private void SetSelectionExpansion(bool expanded) { foreach (var type in _types.Where(type=>type.Methods.Any(PassesSelectionFilters))) { _selectionGroupExpanded["group:"+type.GroupId]=expanded; _selectionGroupExpanded["module:"+type.ModuleKey]=expanded; type.Expanded=expanded; } MarkSelectionRowsDirty(); }

        /// <summary>
        /// Groups, modules, types and methods are each sorted case-insensitively, and a collapsed
        /// container skips all of its descendants. A non-blank search forces every container open.
        /// </summary>
        private void RebuildSelectionRowsIfNeeded()
        {
            if (!_selectionRowsDirty) return; _selectionRowsDirty=false; _selectionRows.Clear();
            bool searching=!string.IsNullOrWhiteSpace(_search);
            var filtered = _methodsByKey.Values.Where(PassesSelectionFilters).ToList();
            foreach (var group in filtered.GroupBy(entry=>entry.TypeEntry.GroupId).OrderBy(group=>group.First().TypeEntry.GroupName, StringComparer.OrdinalIgnoreCase))
            {
                var type = group.First().TypeEntry; var entries=group.ToList();
                var groupRow = CreateContainerRow(SelectionRowKind.Group, "group:"+group.Key, type.GroupName+" ["+type.AssemblyName+"]", entries, 0, searching); _selectionRows.Add(groupRow); if (!groupRow.Expanded) continue;
                foreach (var moduleGroup in entries.GroupBy(entry=>entry.TypeEntry.ModuleKey).OrderBy(module=>module.First().TypeEntry.ModuleName, StringComparer.OrdinalIgnoreCase))
                {
                    var moduleEntries=moduleGroup.ToList(); var moduleRow=CreateContainerRow(SelectionRowKind.Module,"module:"+moduleGroup.Key,"Module: "+moduleEntries[0].TypeEntry.ModuleName,moduleEntries,1,searching); _selectionRows.Add(moduleRow); if (!moduleRow.Expanded) continue;
                    foreach (var typeGroup in moduleEntries.GroupBy(entry=>entry.TypeEntry).OrderBy(type=>type.Key.TypeName, StringComparer.OrdinalIgnoreCase))
                    {
                        // Type rows read and store their expansion on the TypeEntry rather than in
                        // _selectionGroupExpanded.
                        var typeEntries=typeGroup.ToList(); var typeRow=CreateContainerRow(SelectionRowKind.Type,typeGroup.Key.TypeName,typeGroup.Key.TypeName,typeEntries,2,searching); typeRow.TypeEntry=typeGroup.Key; typeRow.Expanded=searching || typeGroup.Key.Expanded; _selectionRows.Add(typeRow); if (!typeRow.Expanded) continue;
                        foreach (var entry in typeEntries.OrderBy(entry=>entry.DisplayName, StringComparer.OrdinalIgnoreCase)) _selectionRows.Add(new SelectionRow { Kind=SelectionRowKind.Method, MethodEntry=entry, Text=entry.DisplayName+(entry.UnsupportedReason==null?string.Empty:" [unavailable]"), Tooltip=entry.Tooltip, Indent=3 });
                    }
                }
            }
            // The width starts at the window width minus 35, or 800 if that is larger. Each row
            // can widen it by its label, plus 18 px per indent level, plus the minimum mod column
            // width, and each row's share is capped at 3000.
            _selectionContentWidth=Mathf.Max(MainWindowWidth-35f,800f); foreach (var row in _selectionRows) _selectionContentWidth=Mathf.Max(_selectionContentWidth,Mathf.Min(3000f,_labelStyle.CalcSize(new GUIContent(row.Text)).x+row.Indent*18f+MinModColumnWidth));
        }

        /// <summary>
        /// Counts selected, available and available-selected entries for the checkbox state.
        /// Containers are collapsed unless recorded as expanded or a search is active.
        /// </summary>
        private SelectionRow CreateContainerRow(SelectionRowKind kind, string key, string text, List<GeneralMethodEntry> entries, int indent, bool searching)
        {
            int selected=entries.Count(entry=>entry.Selected);
            return new SelectionRow { Kind=kind, Key=key, Entries=entries, SelectedCount=selected, AvailableCount=entries.Count(entry=>entry.UnsupportedReason==null), AvailableSelectedCount=entries.Count(entry=>entry.UnsupportedReason==null && entry.Selected), Text=text+"  ("+selected+"/"+entries.Count+")", Tooltip="Checkbox: select/deselect methods matching the current filters. Arrow or name: expand/collapse.\n"+text, Indent=indent, Expanded=searching || (_selectionGroupExpanded.TryGetValue(key, out bool expanded) && expanded) };
        }

        private void DrawSelectionRow(SelectionRow row, Rect rect)
        {
            float x=rect.x+row.Indent*18f; bool wasEnabled=GUI.enabled;
            if (row.Kind==SelectionRowKind.Method)
            {
                // An unavailable method's toggle is enabled only while it is selected, so it can
                // be cleared but never set.
                var entry=row.MethodEntry; GUI.enabled=wasEnabled && (entry.UnsupportedReason==null || entry.Selected);
                bool value=ProfilerGui.Toggle(_theme,new Rect(x+18f,rect.y,rect.xMax-x-18f,rect.height),entry.Selected,new GUIContent(row.Text,row.Tooltip),_labelStyle); GUI.enabled=wasEnabled;
                if (value!=entry.Selected) { entry.Selected=value; SelectionChanged(); }
                // An empty, styleless label is drawn over the same rect so the row still carries
                // its tooltip.
                if (entry.UnsupportedReason!=null) GUI.Label(new Rect(x+18f,rect.y,rect.xMax-x-18f,rect.height),new GUIContent(string.Empty,row.Tooltip),GUIStyle.none);
                return;
            }
            bool clicked=GUI.Button(InsetGroupToggleRect(new Rect(x,rect.y,18f,rect.height)),row.Expanded?"▼":"▶",_compactButtonStyle); x+=18f;
            // The checkbox shows checked when every available member is selected. For example, 4
            // of 4 available gives checked. With no available members, any selection shows
            // checked.
            bool selected=row.AvailableCount>0 ? row.AvailableSelectedCount==row.AvailableCount : row.SelectedCount>0;
            // The checkbox is disabled when there is nothing to select or clear.
            GUI.enabled=wasEnabled && (row.AvailableCount>0 || row.SelectedCount>0);
            bool toggled=ProfilerGui.Toggle(_theme,new Rect(x,rect.y,20f,rect.height),selected,new GUIContent(string.Empty,row.Tooltip),_labelStyle); GUI.enabled=wasEnabled;
            // Checking selects only available members, while unchecking clears all of them.
            if (toggled!=selected) { foreach (var entry in row.Entries) if (!toggled || entry.UnsupportedReason==null) entry.Selected=toggled; SelectionChanged(); }
            x+=22f; var labelStyle=row.Kind==SelectionRowKind.Group && row.SelectedCount>0 ? _headerLabelStyle : _labelStyle;
            clicked |= GUI.Button(new Rect(x,rect.y,rect.xMax-x,rect.height),new GUIContent(row.Text,row.Tooltip),labelStyle);
            // Both the arrow and the label toggle expansion.
            if (clicked) { if (row.Kind==SelectionRowKind.Type) row.TypeEntry.Expanded=!row.Expanded; else _selectionGroupExpanded[row.Key]=!row.Expanded; MarkSelectionRowsDirty(); }
        }

        /// <summary>
        /// Returns early unless the metrics are dirty or the window width, view mode, grouping or
        /// GUI skin has changed since the last pass.
        /// </summary>
        private void PrepareTableLayout()
        {
            if (!_layoutMetricsDirty && Mathf.Abs(_lastLayoutWindowWidth-MainWindowWidth)<0.1f && _lastLayoutProfilerView==_profilerView && _lastLayoutGroupByMod==_groupByMod && _lastLayoutSkin==GUI.skin) return;
            _drawCallTreeButtonWidth=Mathf.Ceil(Mathf.Max(72f,_compactButtonStyle.CalcSize(new GUIContent("Call tree")).x+4f));
            // Each width must fit its longest header text, including the sort arrow, and a sample
            // of the widest expected value.
            _drawTimeColumnWidth=CalculateHeaderAwareWidth(TimeColumnWidth,"raw max ▼","2nd max ▼","3rd max ▼","avg >p99 ▼","p99 ▼","avg >p95 ▼","p95 ▼","000.000!");
            _drawCountColumnWidth=CalculateHeaderAwareWidth(CountColumnWidth,"> p99 ▼","> p95 ▼","samples ▼","gc samples ▼","9999999+");
            _drawAvgTimeColumnWidth=CalculateHeaderAwareWidth(AvgTimeColumnWidth,"ms per frame ▼","000.000");
            _drawAvgCountColumnWidth=CalculateHeaderAwareWidth(AvgCountColumnWidth,"calls per frame ▼","9999999+");
            _drawAvgCallColumnWidth=CalculateHeaderAwareWidth(AvgCallColumnWidth,"avg call ▼","999.99 us");
            var rows=GetLayoutRows();
            _drawModColumnWidth=CalculateModColumnWidth();
            _drawClassColumnWidth=CalculateClassColumnWidth(rows);
            // Frame budget view shows three value columns. The other view shows seven time columns
            // and four count columns, so at 82 px each that is 902 px.
            float valueWidths=_profilerView==ProfilerView.Avg1s ? _drawAvgTimeColumnWidth+_drawAvgCountColumnWidth+_drawAvgCallColumnWidth : _drawTimeColumnWidth*7f+_drawCountColumnWidth*4f;
            // The method column takes whatever space is left after the fixed columns, but never
            // less than MethodColumnMinWidth. The available width is treated as at least 300.
            float fixedWidth=_drawModColumnWidth+valueWidths+_drawClassColumnWidth; float contentAvailable=Mathf.Max(300f,MainWindowWidth-WindowHorizontalPadding); float minimumMethodWidth=Mathf.Max(MethodColumnMinWidth,contentAvailable-fixedWidth);
            // The layout inputs are stored so the early-return check can detect the next change.
            _drawMethodColumnWidth=Mathf.Max(minimumMethodWidth,CalculateMethodColumnWidth(rows)); _drawContentWidth=fixedWidth+_drawMethodColumnWidth; _lastLayoutWindowWidth=MainWindowWidth; _lastLayoutProfilerView=_profilerView; _lastLayoutGroupByMod=_groupByMod;_lastLayoutSkin=GUI.skin;_layoutMetricsDirty=false;
        }

        /// <summary>
        /// Returns the minimum width if the header style does not exist yet. Otherwise each value
        /// adds 6 px of padding and the result is rounded up.
        /// </summary>
        private float CalculateHeaderAwareWidth(float minimum, params string[] values)
        { float result=minimum; if (_headerLabelStyle==null) return result; foreach (string value in values) result=Mathf.Max(result,_headerLabelStyle.CalcSize(new GUIContent(value)).x+6f); return Mathf.Ceil(result); }
        /// <summary>
        /// Measures the header with its sort arrow, then each cached grouped or flat row depending
        /// on the grouping mode. The result is clamped between MinModColumnWidth and
        /// MaxModColumnWidth.
        /// </summary>
        private float CalculateModColumnWidth()
        {
            string header=_groupByMod ? "Mod" : "BepInEx mod";
            float result=_headerLabelStyle.CalcSize(new GUIContent(header+" ▲")).x+16f;
            if (_groupByMod) foreach (var row in _cachedGroupedRows) result=Mathf.Max(result,GroupToggleWidth+_groupLabelStyle.CalcSize(new GUIContent(GetGroupDisplayName(row))).x+16f);
            else foreach (var row in _cachedFlatRows) result=Mathf.Max(result,_labelStyle.CalcSize(new GUIContent(GetModName(row.Entry))).x+16f);
            return Mathf.Clamp(Mathf.Ceil(result),MinModColumnWidth,MaxModColumnWidth);
        }
        /// <summary>
        /// Fits the header and the class name of every row in the given list, adding 16 px of
        /// padding. Unlike the mod column, the width is not clamped.
        /// </summary>
        private float CalculateClassColumnWidth(List<FlatRowView> rows)
        { float result=_headerLabelStyle.CalcSize(new GUIContent("Class ▲")).x+16f; foreach (var row in rows) result=Mathf.Max(result,_labelStyle.CalcSize(new GUIContent(GetClassName(row.Entry))).x+16f); return Mathf.Ceil(result); }
    }
}
