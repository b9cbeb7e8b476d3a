/*
 * Draws a tool's InstrumentationReport: the tab strip whose last entry, Skipped methods, turns
 * yellow for real failures, the recovery banner while a restart is required, and the Skipped
 * methods tab itself, filtered by Failures only and a search without erasing the report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using ValheimProfiler.Core.Profiling;

namespace ValheimProfiler.UI
{
    internal sealed class InstrumentationReportView
    {
        /// <summary>
        /// Keeps the filter, search text and scroll position between IMGUI frames, and passes Add,
        /// Failure and Clear through to Report, which holds the entries.
        /// </summary>
        private const int SkippedTab = 3;

        private bool _failuresOnly;
        private string _search = string.Empty;
        private Vector2 _scroll;

        internal InstrumentationReport Report { get; } = new InstrumentationReport();
        internal int Count => Report.Count;

        internal void Add(MethodBase method, string reason) => Report.Add(method, reason);
        internal void Failure(MethodBase method, string message, Exception error, bool restartRequired) => Report.Failure(method, message, error, restartRequired);
        internal void Clear() => Report.Clear();

        /// <summary>
        /// Tabs in order: Profiler, secondTab, Help, then Skipped methods with its count. Returns
        /// the chosen tab's index.
        /// </summary>
        internal int DrawTabs(int selected, string secondTab, float width, bool restartRequired)
        {
            // Index 3 is not one of the three toolbar buttons, so while Skipped methods is
            // selected the toolbar gets -1 and shows no button as pressed.
            int chosen = GUILayout.Toolbar(selected == SkippedTab ? -1 : selected,
                new[] { "Profiler", secondTab, "Help" }, GUILayout.Width(width * 0.7f));
            Color previous = GUI.color;
            // The yellow tint covers only the Skipped methods toggle, and the previous colour is
            // restored right after it so later controls are drawn normally.
            if (restartRequired || Report.HasFailures)
                GUI.color = Color.yellow;
            bool skipped = GUILayout.Toggle(selected == SkippedTab, new GUIContent("Skipped methods (" + Count + ")"),
                GUI.skin.button, GUILayout.Width(width * 0.3f));
            GUI.color = previous;
            // A click on the toolbar wins. For example, with Skipped selected (3), clicking Help
            // returns 2.
            if (chosen >= 0 && chosen != selected)
                return chosen;
            // Otherwise the toggle decides. Turning it on returns 3, turning it off while on
            // Skipped falls back to tab 0, and in any other case the current tab is kept.
            return skipped ? SkippedTab : selected == SkippedTab ? 0 : selected;
        }

        internal void DrawRecoveryBanner(InstrumentationSafety safety)
        {
            if (!safety.RestartRequired)
                return;
            Color previous = GUI.color;
            GUI.color = Color.yellow;
            GUILayout.Box(safety.RestartMessage, GUILayout.ExpandWidth(true));
            GUI.color = previous;
        }

        /// <summary>
        /// Failures first, then skips, each with what it concerns and why.
        /// </summary>
        internal void Draw(float height)
        {
            GUILayout.BeginHorizontal();
            _failuresOnly = GUILayout.Toggle(_failuresOnly, new GUIContent("Failures only", "Hide expected exclusions."),
                GUI.skin.label, GUILayout.Width(110f));
            GUILayout.Label("Search:", GUILayout.Width(55f));
            _search = GUILayout.TextField(_search, GUILayout.ExpandWidth(true));
            if (GUILayout.Button("Clear", GUILayout.Width(65f)))
            {
                _search = string.Empty;
                // Dropping keyboard focus lets the text field show the cleared value instead of
                // the text still being edited.
                GUI.FocusControl(null);
            }
            GUILayout.EndHorizontal();

            // Failures are listed before skips. Failures only hides the skips, and the search
            // applies to both. Only this local list is filtered, and Report is left unchanged.
            List<InstrumentationReport.Entry> entries = Report.Entries
                .Where(entry => entry.IsFailure)
                .Concat(Report.Entries.Where(entry => !entry.IsFailure && !_failuresOnly))
                .Where(Matches)
                .ToList();
            if (entries.Count == 0)
            {
                // Tells an empty report apart from a report whose entries are all hidden by the
                // filters.
                GUILayout.Label(Report.Count == 0 ? "Nothing was skipped and nothing failed." : "No entries match the filters.");
                return;
            }
            // Leaves 130 pixels for the controls around the list, but keeps at least 100. For
            // example, a height of 600 gives 470, and 200 gives 100.
            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Height(Mathf.Max(100f, height - 130f)));
            foreach (InstrumentationReport.Entry entry in entries)
                GUILayout.Label(Describe(entry));
            GUILayout.EndScrollView();
        }

        private bool Matches(InstrumentationReport.Entry entry)
        {
            // A blank search matches every entry. Otherwise the trimmed text is matched
            // case-insensitively against the full described line, so "FAILED" or "restart
            // required" also match.
            return string.IsNullOrWhiteSpace(_search)
                || Describe(entry).IndexOf(_search.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string Describe(InstrumentationReport.Entry entry)
        {
            if (!entry.IsFailure)
                return entry.Subject + " - " + entry.Message;
            return "FAILED " + entry.Subject + " - " + entry.Message
                + (entry.Error == null ? string.Empty : ": " + InstrumentationLog.ExceptionSummary(entry.Error))
                + (entry.RestartRequired ? " (restart required)" : string.Empty);
        }
    }
}
