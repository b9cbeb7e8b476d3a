/*
 * Logs a tool's discovery, installation and removal operations. Each operation collects its
 * failures, skips and summary and, when disposed, writes one aggregate line to the ordinary log.
 * With "Logging enabled" it also logs up to 10 failure identities and 8 skip groups and writes
 * the operation's full report to a file, keeping the report before it. A failure that makes a
 * restart required always logs a restart warning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using ValheimProfiler.Configuration;

namespace ValheimProfiler.Core.Profiling
{
    /// <summary>
    /// There is one instance per tool. Its name starts every log line, and with spaces removed it
    /// names the report files. BeginOperation creates operations, and each one reaches Write only
    /// through its own Dispose.
    /// </summary>
    internal sealed class InstrumentationLog
    {
        /// <summary>
        /// These limits apply only to the ordinary log. The report file still lists every failure
        /// and every skip.
        /// </summary>
        private const int MaxLoggedFailures = 10;
        private const int MaxLoggedSkipGroups = 8;

        private readonly ManualLogSource _logger;
        private readonly ValheimProfilerConfig _config;
        private readonly string _toolName;

        internal InstrumentationLog(ManualLogSource logger, ValheimProfilerConfig config, string toolName)
        {
            _logger = logger;
            _config = config;
            _toolName = toolName;
        }

        /// <summary>
        /// Nothing is logged until the returned Operation is disposed, so it is meant for a using
        /// block around one discovery, installation or removal run.
        /// </summary>
        internal Operation BeginOperation(string name)
        {
            return new Operation(this, name);
        }

        /// <summary>
        /// This logs an error immediately instead of collecting it into an operation, and it does
        /// so whatever "Logging enabled" holds.
        /// </summary>
        internal void Failure(string message, Exception error, bool restartRequired)
        {
            _logger.LogError(_toolName + ": " + message + ": " + ExceptionSummary(error));
            if (restartRequired)
                RestartWarning(message);
        }

        /// <summary>
        /// "TypeName: message", for example "InvalidOperationException: Catalog failed".
        /// </summary>
        internal static string ExceptionSummary(Exception error)
        {
            // A null error yields "no exception", so a failure can be recorded without an
            // exception object.
            return error == null ? "no exception" : error.GetType().Name + ": " + error.Message;
        }

        /// <summary>
        /// Both the log-level Failure and Operation.Failure call this, and a warning goes out on
        /// every call. Reporting a reason only once is left to
        /// InstrumentationSafety.RequireRestart.
        /// </summary>
        private void RestartWarning(string reason)
        {
            _logger.LogWarning(_toolName + ": recovery uncertain after \"" + reason + "\". Restart the game before profiling again.");
        }

        /// <summary>
        /// The report file of an operation, for example GeneralMethodProfiler.Installation.report.txt;
        /// the one before it is kept with ".previous" before the extension.
        /// </summary>
        private string GetReportPath(string operation, bool previous)
        {
            // For example, tool "General Method Profiler" with operation "Removal" gives
            // GeneralMethodProfiler.Removal.report.txt in the plugin's config folder.
            return ProfilerPaths.GetConfigFilePath(_toolName.Replace(" ", string.Empty) + "." + operation
                + (previous ? ".report.previous.txt" : ".report.txt"));
        }

        /// <summary>
        /// An example of the line is "General Method Profiler Installation: completed. Failures: 0.
        /// Skipped: 3." at info level. A flagged summary or a single failure raises it to warning
        /// level.
        /// </summary>
        private void Write(Operation operation)
        {
            // An operation that failed and has no summary says so rather than "completed.".
            string summary = operation.SummaryText ?? (operation.Failures.Count > 0 ? "failed." : "completed.");
            string line = _toolName + " " + operation.Name + ": " + summary
                + " Failures: " + operation.Failures.Count + ". Skipped: " + operation.Skips.Count + ".";
            if (operation.Problem || operation.Failures.Count > 0)
                _logger.LogWarning(line);
            else
                _logger.LogInfo(line);
            // Everything below runs only with "Logging enabled"; otherwise the aggregate line is
            // the whole output.
            if (!_config.LoggingEnabled.Value)
                return;

            string path = GetReportPath(operation.Name, false);
            // Only the short identities go to the log, taking the first ten in the order they were
            // recorded. Full exceptions go to the file only.
            foreach (string failure in operation.Failures.Take(MaxLoggedFailures).Select(failure => failure.Identity))
                _logger.LogWarning("  Failure: " + failure);
            // Skips are grouped by reason, the pair's Value, with the largest groups first.
            // OrderByDescending is stable, so groups of equal size keep their first-seen order.
            List<IGrouping<string, KeyValuePair<string, string>>> groups = operation.Skips
                .GroupBy(skip => skip.Value)
                .OrderByDescending(group => group.Count())
                .ToList();
            foreach (IGrouping<string, KeyValuePair<string, string>> group in groups.Take(MaxLoggedSkipGroups))
                _logger.LogInfo("  Skipped " + group.Count() + ": " + group.Key);
            // For example, 14 failures and 11 skip groups give (14 - 10) + (11 - 8) = 7 omitted.
            // Math.Max keeps each part from going negative when under its limit.
            int omitted = Math.Max(0, operation.Failures.Count - MaxLoggedFailures) + Math.Max(0, groups.Count - MaxLoggedSkipGroups);
            if (omitted > 0)
                _logger.LogInfo("  " + omitted + " more failures or skip groups are in " + path);

            // A file error turns into a warning instead of escaping from Dispose, and the
            // aggregate line has already been logged by then.
            try
            {
                List<string> lines = new List<string>
                {
                    _toolName + " - " + operation.Name + " report, " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    "Summary: " + summary,
                    string.Empty,
                    "Failures: " + operation.Failures.Count
                };
                // Each failure takes two lines: the identity, then the exception joined by string
                // concatenation, which writes its ToString text. A null Error adds nothing.
                lines.AddRange(operation.Failures.Select(failure => "  " + failure.Identity + Environment.NewLine + "    " + failure.Error));
                lines.Add(string.Empty);
                lines.Add("Skipped: " + operation.Skips.Count);
                lines.AddRange(operation.Skips.Select(skip => "  " + skip.Key + " - " + skip.Value));
                // The plugin's config folder is created on the first report if it does not exist.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Copying before writing keeps exactly one earlier report; the overwrite flag
                // replaces the previous copy each time.
                if (File.Exists(path))
                    File.Copy(path, GetReportPath(operation.Name, true), true);
                File.WriteAllLines(path, lines);
            }
            catch (Exception error)
            {
                _logger.LogWarning(_toolName + ": could not write " + path + ": " + ExceptionSummary(error));
            }
        }

        internal sealed class Operation : IDisposable
        {
            internal sealed class FailureRecord
            {
                internal string Identity;
                internal Exception Error;
            }

            private readonly InstrumentationLog _log;
            /// <summary>
            /// This guards against writing a second log line and report when Dispose is called
            /// twice.
            /// </summary>
            private bool _disposed;

            internal Operation(InstrumentationLog log, string name)
            {
                _log = log;
                Name = name;
            }

            internal string Name { get; }
            internal string SummaryText { get; private set; }
            internal bool Problem { get; private set; }
            internal List<FailureRecord> Failures { get; } = new List<FailureRecord>();

            /// <summary>
            /// Each skipped method's signature with its reason.
            /// </summary>
            internal List<KeyValuePair<string, string>> Skips { get; } = new List<KeyValuePair<string, string>>();

            /// <summary>
            /// The identity is fixed at once with the short exception summary for the log, and the
            /// exception itself is kept for the report file.
            /// </summary>
            internal void MetadataFailure(string subject, string message, Exception error)
            {
                Failures.Add(new FailureRecord { Identity = subject + " - " + message + ": " + ExceptionSummary(error), Error = error });
            }

            internal void MethodFailure(MethodBase method, string message, Exception error)
            {
                // A null method is recorded as "General", the same subject InstrumentationReport
                // uses.
                MetadataFailure(method == null ? "General" : InstrumentationSafety.GetSignatureOrName(method), message, error);
            }

            internal void Skipped(MethodBase method, string reason)
            {
                Skips.Add(new KeyValuePair<string, string>(InstrumentationSafety.GetSignatureOrName(method), reason));
            }

            /// <summary>
            /// Successive summaries are joined with a space. The problem flag only ever goes from
            /// false to true within an operation.
            /// </summary>
            internal void Summary(string text, bool problem)
            {
                SummaryText = SummaryText == null ? text : SummaryText + " " + text;
                Problem |= problem;
            }

            /// <summary>
            /// The operation's own name is used as the subject. The restart warning is logged at
            /// once, not when the operation is disposed.
            /// </summary>
            internal void Failure(string message, Exception error, bool restartRequired)
            {
                MetadataFailure(Name, message, error);
                if (restartRequired)
                    _log.RestartWarning(message);
            }

            public void Dispose()
            {
                if (_disposed)
                    return;
                _disposed = true;
                _log.Write(this);
            }
        }
    }
}
