/*
 * The report of a tool's skipped methods and real failures: expected exclusions (skips) and
 * failures of discovery, installation, rollback, removal or shutdown, in the order they happened.
 * Plain data; InstrumentationReportView draws it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ValheimProfiler.Core.Profiling
{
    internal sealed class InstrumentationReport
    {
        internal sealed class Entry
        {
            /// <summary>
            /// The method's signature (or, when it can't be read, its type and name), or "General"
            /// when the failure names no method.
            /// </summary>
            internal string Subject;
            internal string Message;
            internal Exception Error;
            internal bool IsFailure;
            internal bool RestartRequired;
        }

        private readonly List<Entry> _entries = new List<Entry>();

        internal IReadOnlyList<Entry> Entries => _entries;
        internal int Count => _entries.Count;
        internal bool HasFailures => _entries.Any(entry => entry.IsFailure);

        internal void Add(MethodBase method, string reason)
        {
            _entries.Add(new Entry { Subject = GetSubject(method), Message = reason });
        }

        internal void Failure(MethodBase method, string message, Exception error, bool restartRequired)
        {
            _entries.Add(new Entry { Subject = GetSubject(method), Message = message, Error = error, IsFailure = true, RestartRequired = restartRequired });
        }

        internal void Clear()
        {
            _entries.Clear();
        }

        private static string GetSubject(MethodBase method)
        {
            return method == null ? "General" : InstrumentationSafety.GetSignatureOrName(method);
        }
    }
}
