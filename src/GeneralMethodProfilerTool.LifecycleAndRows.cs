/*
 * Runs the start and stop lifecycle of per-method timing hooks, and builds the table rows for the
 * results. One shared transition state (Installing, Removing, RollingBack or None) decides which
 * per-frame step runs. A start builds an ordered install plan and hooks a budgeted batch of
 * methods each frame. A cancel, a restart-required state or an exception turns the start into a
 * rollback that removes the hooks installed so far. A stop removes the tracked hooks in batches
 * and then audits the cleanup. Each operation owns one transition log, which is closed when the
 * operation ends, and the row builders turn measured entries into sorted flat rows or grouped
 * rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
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
        /// Stores the time as whole milliseconds with an atomic exchange, so a reader never sees a
        /// half-written value; for example, 12.3456 s becomes 12346.
        /// </summary>
        private void SetCurrentRealtime(float realtime)
        {
            Interlocked.Exchange(ref _currentRealtimeMs, Mathf.RoundToInt(realtime * 1000f));
        }

        /// <summary>
        /// Records the current collection counts of generations 0, 1 and 2 as the observed
        /// baseline, taken at the moment measuring starts or restarts.
        /// </summary>
        private void UpdateGcBaseline()
        {
            _lastObservedGc0 = GC.CollectionCount(0);
            _lastObservedGc1 = GC.CollectionCount(1);
            _lastObservedGc2 = GC.CollectionCount(2);
        }

        /// <summary>
        /// Flags the view, the layout metrics and the tree for a rebuild, and zeroes the next
        /// refresh time so that the next refresh is not scheduled in the future.
        /// </summary>
        private void MarkViewDirty()
        {
            _viewDirty = true;
            _layoutMetricsDirty = true;
            _nextViewRefreshTime = 0f;
            _treeViewDirty = true;
        }

        private void MarkSelectionRowsDirty()
        {
            _selectionRowsDirty = true;
        }

        /// <summary>
        /// Only prepares a start; no method is hooked here. The guards run in order: already active
        /// or mid-transition, then restart required (which shows its message), then a method list
        /// that must be ready, then a selection that must save. After that, control passes to the
        /// per-frame install step through the Installing state.
        /// </summary>
        private void BeginStartProfiling()
        {
            if (_profilingActive || IsTransitioning)
                return;
            if (_app.InstrumentationSafety.RestartRequired)
            {
                _status = _app.InstrumentationSafety.RestartMessage;
                return;
            }
            // The list is checked a second time below because a refresh may still leave it not
            // ready.
            if (!_listReady)
                RefreshMethodList();
            if (!_listReady || !SaveSelection())
                return;

            // The log is opened before any other work so that every failure below is recorded, and
            // each early return closes it again with EndTransitionLog.
            _transitionLog = _instrumentationLog.BeginOperation("Installation");
            try
            {
                // Hooks from an earlier session must be gone before a new plan is built; if that
                // cleanup fails, the start is abandoned and its log line says it did not run.
                if (!StopProfilingInternal(false))
                {
                    _transitionLog.Summary("Not run. " + _status, true);
                    EndTransitionLog();
                    return;
                }
                ResetAllStats();
                _safetyReport.Clear();
                _measuredEntries.Clear();
                _maxTreeNodes = _app.Config.GeneralMethodMaxTreeNodes.Value;
                // The call-stack array is sized from the configured maximum call depth and
                // replaced on every start.
                _callStack = new InvocationFrame[_app.Config.GeneralMethodMaxCallDepth.Value];
                // Ordinal sorting by assembly name and then by key gives a fixed install order, so
                // _installIndex marks one exact point in the plan; progress, rollback counts and
                // the not-attempted list all depend on that.
                _installPlan = _methodsByKey.Values
                    .Where(entry => entry.Selected)
                    .OrderBy(entry => entry.TypeEntry.AssemblyName, StringComparer.Ordinal)
                    .ThenBy(entry => entry.Key, StringComparer.Ordinal)
                    .ToArray();
                // An empty selection is not an error: the log is closed and the user is sent to
                // the Methods tab.
                if (_installPlan.Length == 0)
                {
                    EndTransitionLog();
                    _status = "Select mod methods in Methods to profile. Nothing is enabled by default.";
                    _mainTab = MainTab.MethodsToProfile;
                    return;
                }
                // One catalog snapshot serves every method in this plan, both in the unsupported
                // check and in TryReserve. An incomplete snapshot throws, so the catch below
                // handles it like any other failed start.
                _installCatalog = InstrumentationCatalog.Capture();
                if (!_installCatalog.IsComplete)
                    throw new InvalidOperationException("Safety catalog is incomplete: " + _installCatalog.Error);
                _installIndex = 0;
                _installInstrumentationFailures = 0;
                _installSafetySkipped = 0;
                _installCancelRequested = false;
                _transitionCurrentMethod = string.Empty;
                _instrumentationTransition = InstrumentationTransition.Installing;
                _status = "Installing instrumentation: 0/" + _installPlan.Length + ".";
                MarkSelectionRowsDirty();
                MarkViewDirty();
            }
            catch (Exception ex)
            {
                // A failed start records the error, closes the log, clears the transition fields
                // and runs StopProfilingInternal again. The status shows the restart message when
                // a restart has become required, and otherwise a short summary of the exception.
                _safetyReport.Failure(null, "Start failed", ex, false);
                _transitionLog?.Failure("Start failed", ex, false);
                EndTransitionLog();
                AbortTransitionState();
                StopProfilingInternal(false);
                _status = _app.InstrumentationSafety.RestartRequired
                    ? _app.InstrumentationSafety.RestartMessage
                    : "Start failed: " + InstrumentationLog.ExceptionSummary(ex);
            }
        }

        /// <summary>
        /// Turns any exception from a per-frame step into a controlled state. During Installing,
        /// the step switches to a rollback so that hooks installed so far are removed. During
        /// Removing or RollingBack, hooks may remain in place, so the session is marked as needing
        /// a restart and all transition state is dropped.
        /// </summary>
        private void ProcessInstrumentationTransitionSafely()
        {
            try
            {
                ProcessInstrumentationTransition();
            }
            catch (Exception ex)
            {
                _safetyReport.Failure(null, "Frame-spread instrumentation operation failed", ex,
                    _instrumentationTransition != InstrumentationTransition.Installing);
                _transitionLog?.Failure("Frame-spread instrumentation operation failed", ex, false);
                // In both branches profiling is switched off and the in-progress call stack is
                // thrown away before any other recovery step.
                _profilingActive = false;
                DiscardActiveStack();
                if (_instrumentationTransition == InstrumentationTransition.Installing)
                {
                    // The install log is closed before BeginRemovalTransition, because that call
                    // overwrites _transitionLog with a new Removal log.
                    EndTransitionLog();
                    BeginRemovalTransition(false, true);
                    _status = "Installation interrupted; removing installed hooks.";
                }
                else
                {
                    _instrumentation.RequireRestart(null, "Frame-spread removal did not complete.");
                    EndTransitionLog();
                    AbortTransitionState();
                    // After a removal that did not finish, no method is kept as a live measured
                    // entry.
                    _runtimeEntries.Clear();
                    _status = _app.InstrumentationSafety.RestartMessage;
                }
                MarkSelectionRowsDirty();
                MarkViewDirty();
            }
        }

        /// <summary>
        /// The None state does nothing. Removing and RollingBack share one removal loop and differ
        /// only in their status text and progress figures.
        /// </summary>
        private void ProcessInstrumentationTransition()
        {
            switch (_instrumentationTransition)
            {
                case InstrumentationTransition.Installing:
                    ProcessInstallFrame();
                    break;
                case InstrumentationTransition.Removing:
                case InstrumentationTransition.RollingBack:
                    ProcessRemovalFrame();
                    break;
            }
        }

        /// <summary>
        /// Cancel and restart are checked before the batch, during it and after it, so that either
        /// one stops new installs within the same frame. The index moves forward whether a method
        /// was skipped, failed or hooked, so no entry is retried.
        /// </summary>
        private void ProcessInstallFrame()
        {
            if (_installCancelRequested)
            {
                BeginRollbackFromInstall(true);
                return;
            }
            if (_app.InstrumentationSafety.RestartRequired)
            {
                BeginRollbackFromInstall(false);
                return;
            }

            long start = Stopwatch.GetTimestamp();
            int attempted = 0;
            while (_installIndex < _installPlan.Length)
            {
                if (_installCancelRequested || _app.InstrumentationSafety.RestartRequired)
                    break;
                // The batch ends when InstrumentationFrameBudget reports the budget used up,
                // judged from the start timestamp and the number of backend attempts in this
                // frame.
                if (InstrumentationFrameBudget.IsExhausted(start, attempted, _gradualProfilingStart))
                    break;
                GeneralMethodEntry entry = _installPlan[_installIndex];
                MethodInfo method = entry.Method;
                _transitionCurrentMethod = InstrumentationFrameBudget.MethodLabel(method);
                PrepareAndInstallGeneralMethod(entry, method, out bool backendAttempted);
                // Only entries that reached the install backend count toward the budget, so a run
                // of safety-skipped entries can all pass in one frame.
                if (backendAttempted)
                    attempted++;
                _installIndex++;
            }
            _status = "Installing instrumentation: " + _installIndex + "/" + _installPlan.Length + ".";

            // A restart requirement outweighs a cancel. For example, a cancel together with a
            // required restart gives BeginRollbackFromInstall(false), so the remaining entries are
            // reported as not attempted.
            if (_installCancelRequested || _app.InstrumentationSafety.RestartRequired)
                BeginRollbackFromInstall(_installCancelRequested && !_app.InstrumentationSafety.RestartRequired);
            else if (_installIndex >= _installPlan.Length)
                FinishGeneralInstallation();
        }

        /// <summary>
        /// Preflight runs inside the try, and the backend install runs outside it. A failure
        /// recorded earlier for this method takes precedence over the catalog's unsupported reason.
        /// The tooltip is rebuilt on every attempt, and every refusal is counted as a safety skip.
        /// The method returns true only when a hook was installed; only then does the entry get a
        /// fresh stat and join the runtime and measured sets.
        /// </summary>
        private bool PrepareAndInstallGeneralMethod(GeneralMethodEntry entry, MethodInfo method, out bool backendAttempted)
        {
            backendAttempted = false;
            HarmonyMethod prefix;
            HarmonyMethod postfix;
            try
            {
                string unsupportedReason = _app.InstrumentationSafety.GetPreviousFailure(method)
                    ?? GetGeneralUnsupportedReason(method, _installCatalog);
                entry.UnsupportedReason = unsupportedReason;
                entry.Tooltip = entry.TypeEntry.AssemblyName + " / " + entry.TypeEntry.ModuleName + "\n"
                    + InstrumentationSafety.GetSignature(method)
                    + (unsupportedReason == null ? string.Empty : "\nUnavailable: " + unsupportedReason);
                if (unsupportedReason != null)
                {
                    _installSafetySkipped++;
                    _safetyReport.Add(method, unsupportedReason);
                    _transitionLog.Skipped(method, unsupportedReason);
                    return false;
                }

                Patches info = Harmony.GetPatchInfo(method);
                // Owners are the Harmony IDs that already patch the method. A method with no patch
                // info gives an empty array.
                string[] owners = info?.Owners.ToArray() ?? Array.Empty<string>();
                // The timing prefix is ordered first and before every existing owner, and
                // TimingFinalizer is ordered last and after them. This places the measurement
                // outside the patches that are present at install time.
                prefix = new HarmonyMethod(AccessTools.Method(typeof(GeneralMethodProfilerTool), nameof(TimingPrefix))) { priority = Priority.First, before = owners };
                postfix = new HarmonyMethod(AccessTools.Method(typeof(GeneralMethodProfilerTool), nameof(TimingFinalizer))) { priority = Priority.Last, after = owners };

                // The reservation under HarmonyId can still refuse after the hooks have been
                // built. That refusal is handled exactly like an unsupported reason.
                if (!_app.InstrumentationSafety.TryReserve(method, HarmonyId, _installCatalog, out unsupportedReason))
                {
                    _installSafetySkipped++;
                    _safetyReport.Add(method, unsupportedReason);
                    _transitionLog.Skipped(method, unsupportedReason);
                    return false;
                }
            }
            catch (Exception ex)
            {
                _installInstrumentationFailures++;
                _safetyReport.Failure(method, "Installation preflight failed", ex, false);
                _transitionLog.MethodFailure(method, "Installation preflight failed", ex);
                return false;
            }

            // Set before TryInstall, so the caller counts this entry toward the budget whether or
            // not the install succeeds.
            backendAttempted = true;
            if (!_instrumentation.TryInstall(method, prefix, postfix, _transitionLog))
            {
                _installInstrumentationFailures++;
                // A failed install leaves the entry without a stat, which keeps it out of
                // BuildRows. Its unavailable reason is read again because the backend may have
                // recorded one.
                entry.Stat = null;
                entry.UnsupportedReason = _app.InstrumentationSafety.GetPreviousFailure(method);
                if (entry.UnsupportedReason != null)
                    entry.Tooltip += "\nUnavailable: " + entry.UnsupportedReason;
                return false;
            }

            entry.Stat = new RollingProfilerStat(true);
            _runtimeEntries.Add(method, entry);
            _measuredEntries.Add(entry);
            return true;
        }

        /// <summary>
        /// Resets the frame, the realtime and the GC baseline at the moment measuring begins, and
        /// unfreezes the stats. Profiling becomes active only when no restart is required and at
        /// least one method was hooked. The status message covers three cases: aborted, nothing
        /// instrumented, or the plain summary.
        /// </summary>
        private void FinishGeneralInstallation()
        {
            _currentFrame = Time.frameCount;
            float now = Time.realtimeSinceStartup;
            SetCurrentRealtime(now);
            UpdateGcBaseline();
            _statsFrozen = false;
            _profilingActive = !_app.InstrumentationSafety.RestartRequired && _runtimeEntries.Count > 0;
            string summary = BuildGeneralInstallSummary(0);
            // The summary is flagged as a problem when any install failed or a restart became
            // required.
            _transitionLog?.Summary(summary,
                _installInstrumentationFailures > 0 || _app.InstrumentationSafety.RestartRequired);
            EndTransitionLog();
            _instrumentationTransition = InstrumentationTransition.None;
            _status = _app.InstrumentationSafety.RestartRequired
                ? "Installation aborted. Recovery uncertain; restart required. " + summary
                : (_profilingActive ? summary : "No methods were instrumented. " + summary);
            if (_safetyReport.Count > 0)
                _status += " See Skipped methods.";
            // The install plan is cleared here, so progress and rollback figures read nothing from
            // it afterwards.
            ClearInstallTransitionData();
            MarkSelectionRowsDirty();
            MarkViewDirty();
        }

        /// <summary>
        /// notAttempted is 0 when an install finishes normally. A rollback passes the remaining
        /// count instead; for example, with 10 planned and _installIndex at 4, it passes 6.
        /// </summary>
        private string BuildGeneralInstallSummary(int notAttempted)
        {
            return "Selected: " + _installPlan.Length + ". Instrumented: " + _runtimeEntries.Count + ". "
                + "Safety skipped: " + _installSafetySkipped + ". Installation failures: "
                + _installInstrumentationFailures + ". Unresolved methods: "
                + _instrumentation.PendingFailureCount + ". Not attempted: " + notAttempted + ".";
        }

        /// <summary>
        /// Only sets a flag. The next ProcessInstallFrame reads it, stops installing and begins a
        /// rollback of the hooks installed so far.
        /// </summary>
        private void RequestCancelStart()
        {
            if (_instrumentationTransition != InstrumentationTransition.Installing)
                return;
            _installCancelRequested = true;
            _status = "Cancelling start; installed hooks will be removed.";
            MarkViewDirty();
        }

        /// <summary>
        /// When not cancelled, meaning a restart is required, every entry from _installIndex onward
        /// is listed in the safety report as not attempted. The install plan is kept until
        /// BeginRemovalTransition has read its length and index for the rollback progress, and is
        /// cleared only at the end of the removal.
        /// </summary>
        private void BeginRollbackFromInstall(bool cancelled)
        {
            int notAttempted = Math.Max(0, _installPlan.Length - _installIndex);
            if (!cancelled)
            {
                foreach (GeneralMethodEntry entry in _installPlan.Skip(_installIndex))
                    _safetyReport.Add(entry.Method,
                        "Not attempted: installation stopped after an uncertain patch recovery. Restart the game.");
            }
            string summary = BuildGeneralInstallSummary(notAttempted);
            // A cancelled install is flagged as a problem only if some installs failed. An aborted
            // install is always flagged.
            _transitionLog?.Summary((cancelled ? "Installation cancelled. " : "Installation aborted. ") + summary,
                !cancelled || _installInstrumentationFailures > 0);
            EndTransitionLog();
            _profilingActive = false;
            BeginRemovalTransition(false, true);
            _status = cancelled
                ? "Cancelling start; removing installed hooks."
                : "Installation aborted; removing installed hooks.";
        }

        /// <summary>
        /// A stop that arrives during Installing becomes a cancel request. During any other
        /// transition, the stop is ignored.
        /// </summary>
        private void BeginStopProfiling(bool freezeData, bool restartAfterRemoval)
        {
            if (_instrumentationTransition == InstrumentationTransition.Installing)
            {
                RequestCancelStart();
                return;
            }
            if (IsTransitioning)
                return;

            bool wasActive = _profilingActive;
            _profilingActive = false;
            DiscardActiveStack();
            // Data is frozen only when profiling was actually running, so stopping from an idle
            // state keeps the earlier frozen snapshot.
            if (wasActive && freezeData)
                FreezeGeneralDataNow();
            BeginRemovalTransition(restartAfterRemoval, false);
            // With nothing to remove, the removal finishes in this same call, and that can include
            // an immediate restart.
            if (_removalPlan.Length == 0)
                FinishGeneralRemoval();
            else
                _status = "Removing instrumentation: 0/" + _removalPlan.Length + ".";
        }

        /// <summary>
        /// Takes the removal plan from the session, resets the removal counters and opens a new
        /// Removal log. Callers close any earlier log first, because this overwrites the field. For
        /// a rollback, the progress start is the number of plan entries already processed, clamped
        /// to the range 0 to plan length; for example, a plan of 10 stopped at index 4 gives a
        /// start of 4 and a total of 10.
        /// </summary>
        private void BeginRemovalTransition(bool restartAfterRemoval, bool rollingBack)
        {
            _profilingActive = false;
            DiscardActiveStack();
            _restartAfterRemoval = restartAfterRemoval;
            // Runtime entries are cleared before any hook is removed, so no method is treated as
            // live while removal is in progress.
            _runtimeEntries.Clear();
            _removalPlan = _instrumentation.GetRemovalPlan();
            _removalIndex = 0;
            _removalAttempted = 0;
            _removalRemoved = 0;
            _transitionCurrentMethod = string.Empty;
            if (rollingBack)
            {
                _rollbackProgressTotal = _installPlan.Length;
                _rollbackProgressStart = Math.Max(0, Math.Min(_installIndex, _rollbackProgressTotal));
            }
            else
            {
                _rollbackProgressTotal = 0;
                _rollbackProgressStart = 0;
            }
            _transitionLog = _instrumentationLog.BeginOperation("Removal");
            _instrumentationTransition = rollingBack ? InstrumentationTransition.RollingBack : InstrumentationTransition.Removing;
        }

        /// <summary>
        /// Removes a budgeted batch each frame. The index and the attempted count advance even when
        /// RemoveTracked fails, so a failed removal is not retried here. It appears only in the
        /// attempted and removed totals that the audit receives.
        /// </summary>
        private void ProcessRemovalFrame()
        {
            long start = Stopwatch.GetTimestamp();
            int attempted = 0;
            while (_removalIndex < _removalPlan.Length)
            {
                if (InstrumentationFrameBudget.IsExhausted(start, attempted, _gradualProfilingStart))
                    break;
                MethodBase method = _removalPlan[_removalIndex];
                _transitionCurrentMethod = InstrumentationFrameBudget.MethodLabel(method);
                _removalAttempted++;
                if (_instrumentation.RemoveTracked(method, _transitionLog))
                    _removalRemoved++;
                _removalIndex++;
                attempted++;
            }
            _status = _instrumentationTransition == InstrumentationTransition.RollingBack
                ? "Rolling back instrumentation: " + RollbackRemainingProgressCount + "/" + _rollbackProgressTotal + "."
                : "Removing instrumentation: " + _removalIndex + "/" + _removalPlan.Length + ".";
            if (_removalIndex >= _removalPlan.Length)
                FinishGeneralRemoval();
        }

        /// <summary>
        /// The audit checks the removal against the attempted and removed totals. If the audit
        /// throws, a restart is required and an empty result is used instead. The outcome counts as
        /// reconciled only when it is verified and no restart is required, and only a reconciled
        /// removal may lead to the requested restart.
        /// </summary>
        private void FinishGeneralRemoval()
        {
            InstrumentationSession.CleanupResult cleanup;
            try
            {
                cleanup = _instrumentation.AuditCleanup(_transitionLog, _removalAttempted, _removalRemoved);
            }
            catch (Exception ex)
            {
                _safetyReport.Failure(null, "Removal audit interrupted", ex, true);
                _transitionLog?.Failure("Removal audit interrupted", ex, false);
                _instrumentation.RequireRestart(null, "Removal audit did not complete.");
                cleanup = new InstrumentationSession.CleanupResult();
            }

            bool reconciled = cleanup.Verified && !_app.InstrumentationSafety.RestartRequired;
            _transitionLog?.Summary(cleanup.Summary, !reconciled);
            EndTransitionLog();
            // Whether this was a rollback is read before the transition state is reset to None.
            bool wasRollback = _instrumentationTransition == InstrumentationTransition.RollingBack;
            bool shouldRestart = _restartAfterRemoval && reconciled;
            _instrumentationTransition = InstrumentationTransition.None;
            _removalPlan = Array.Empty<MethodBase>();
            _transitionCurrentMethod = string.Empty;
            _rollbackProgressStart = 0;
            _rollbackProgressTotal = 0;
            ClearInstallTransitionData();
            if (!reconciled)
                _status = _app.InstrumentationSafety.RestartMessage;
            else if (wasRollback)
                _status = "Instrumentation rollback completed.";
            else
                _status = "Profiling paused. Removal checks passed; method statistics and call contexts are frozen.";
            MarkSelectionRowsDirty();
            MarkViewDirty();
            // The restart comes last, after the state is reset, because BeginStartProfiling
            // returns at once while IsTransitioning holds.
            if (shouldRestart)
                BeginStartProfiling();
        }

        /// <summary>
        /// Takes the frozen frame and time first, then flushes analytics at that same time, and
        /// only then sets the frozen flag.
        /// </summary>
        private void FreezeGeneralDataNow()
        {
            _frozenFrame = Time.frameCount;
            _frozenRealtime = Time.realtimeSinceStartup;
            SetCurrentRealtime(_frozenRealtime);
            FlushAnalyticsAt(_frozenRealtime);
            _statsFrozen = true;
        }

        /// <summary>
        /// Removes no hooks itself. It only stops profiling, logs the interruption, closes the log
        /// and clears the transition fields; when no transition is running, it does nothing.
        /// </summary>
        private void AbortTransitionForSynchronousCleanup()
        {
            if (!IsTransitioning)
                return;
            _profilingActive = false;
            DiscardActiveStack();
            _transitionLog?.Summary("Frame-spread instrumentation operation was interrupted by synchronous cleanup.", false);
            EndTransitionLog();
            AbortTransitionState();
        }

        /// <summary>
        /// Returns the transition fields to idle. It leaves the log, the profiling flag and the
        /// runtime entries alone, so callers handle those themselves.
        /// </summary>
        private void AbortTransitionState()
        {
            _instrumentationTransition = InstrumentationTransition.None;
            _installCancelRequested = false;
            _restartAfterRemoval = false;
            _transitionCurrentMethod = string.Empty;
            _removalPlan = Array.Empty<MethodBase>();
            _rollbackProgressStart = 0;
            _rollbackProgressTotal = 0;
            ClearInstallTransitionData();
        }

        private void ClearInstallTransitionData()
        {
            _installPlan = Array.Empty<GeneralMethodEntry>();
            _installCatalog = null;
            _installIndex = 0;
        }

        /// <summary>
        /// Can be called repeatedly. The finally block nulls the field even when Dispose throws, so
        /// a later call never disposes the same log twice.
        /// </summary>
        private void EndTransitionLog()
        {
            if (_transitionLog == null)
                return;
            try
            {
                _transitionLog.Dispose();
            }
            finally
            {
                _transitionLog = null;
            }
        }

        /// <summary>
        /// Counts down from the number of plan entries processed before the rollback, scaled by the
        /// share of removals that succeeded. For example, a start of 4 with 2 of 8 removed gives 4
        /// × (1 − 0.25) = 3. Because failed removals do not count, they keep the figure higher.
        /// </summary>
        private float RollbackRemainingProgress
        {
            get
            {
                if (_rollbackProgressTotal <= 0 || _rollbackProgressStart <= 0)
                    return 0f;
                if (_removalPlan.Length == 0)
                    return 0f;
                float completed = Mathf.Clamp01(_removalRemoved / (float)_removalPlan.Length);
                return _rollbackProgressStart * (1f - completed);
            }
        }

        /// <summary>
        /// Rounds up and then clamps to the range 0 to start; for example, 2.2 becomes 3.
        /// </summary>
        private int RollbackRemainingProgressCount
        {
            get { return Mathf.Clamp(Mathf.CeilToInt(RollbackRemainingProgress), 0, _rollbackProgressStart); }
        }

        /// <summary>
        /// The rollback fraction is the remaining count divided by the total, so the bar shrinks as
        /// the rollback proceeds; for example, 3 remaining of 10 gives 0.3. A removal with an empty
        /// plan reports 1, and an install with an empty plan reports 0.
        /// </summary>
        private float TransitionProgress
        {
            get
            {
                if (_instrumentationTransition == InstrumentationTransition.Installing)
                    return _installPlan.Length == 0 ? 0f : Mathf.Clamp01(_installIndex / (float)_installPlan.Length);
                if (_instrumentationTransition == InstrumentationTransition.RollingBack)
                    return _rollbackProgressTotal <= 0 ? 0f : Mathf.Clamp01(RollbackRemainingProgress / _rollbackProgressTotal);
                if (_instrumentationTransition == InstrumentationTransition.Removing)
                    return _removalPlan.Length == 0 ? 1f : Mathf.Clamp01(_removalIndex / (float)_removalPlan.Length);
                return 0f;
            }
        }

        /// <summary>
        /// The current method label, when there is one, is added after " | ". Any state other than
        /// Installing or RollingBack uses the removal counters; for example, "Removing: 3/8
        /// (37.5%)".
        /// </summary>
        private string TransitionProgressText
        {
            get
            {
                string method = string.IsNullOrEmpty(_transitionCurrentMethod)
                    ? string.Empty
                    : " | " + _transitionCurrentMethod;
                if (_instrumentationTransition == InstrumentationTransition.RollingBack)
                    return "Rolling back: " + RollbackRemainingProgressCount + "/" + _rollbackProgressTotal
                        + " (" + (TransitionProgress * 100f).ToString("0.0")
                        + "%)" + method;
                string action = _instrumentationTransition == InstrumentationTransition.Installing ? "Installing" : "Removing";
                int current = _instrumentationTransition == InstrumentationTransition.Installing
                    ? _installIndex : _removalIndex;
                int total = _instrumentationTransition == InstrumentationTransition.Installing
                    ? _installPlan.Length : _removalPlan.Length;
                return action + ": " + current + "/" + total + " (" + (TransitionProgress * 100f).ToString("0.0") + "%)" + method;
            }
        }

        /// <summary>
        /// Avg1s keeps its own sort column, and every other view shares the max sort column.
        /// </summary>
        private TableSortColumn CurrentSortColumn
        {
            get { return _profilerView == ProfilerView.Avg1s ? _avgSortColumn : _maxSortColumn; }
        }

        /// <summary>
        /// Saves the column as its enum name in the config entry for the current view, then marks
        /// the view dirty so that the rows are sorted again.
        /// </summary>
        private void SetSortColumn(TableSortColumn column)
        {
            if (_profilerView == ProfilerView.Avg1s)
            {
                _avgSortColumn = column;
                _app.Config.GeneralMethodProfilerAvgSortColumn.Value = column.ToString();
            }
            else
            {
                _maxSortColumn = column;
                _app.Config.GeneralMethodProfilerMaxSortColumn.Value = column.ToString();
            }
            MarkViewDirty();
        }

        /// <summary>
        /// Maps "Source" to Mod and "MethodType" to Class, then parses the value without regard to
        /// case. Each view accepts the columns its header offers: Avg1s takes Mod, AvgMsPerFrame
        /// through AvgCall, Class and Method; Max over 60 sec takes Mod, RawMax through GcSamples,
        /// Class and Method. A name that does not parse or is not allowed returns the fallback; for
        /// example, "source" in the Avg1s view returns Mod.
        /// </summary>
        private static TableSortColumn ParseSortColumn(string value, ProfilerView view, TableSortColumn fallback)
        {
            if (string.Equals(value, "Source", StringComparison.OrdinalIgnoreCase))
                value = "Mod";
            else if (string.Equals(value, "MethodType", StringComparison.OrdinalIgnoreCase))
                value = "Class";

            TableSortColumn parsed;
            if (!Enum.TryParse(value, true, out parsed))
                return fallback;

            if (parsed == TableSortColumn.Mod || parsed == TableSortColumn.Class || parsed == TableSortColumn.Method)
                return parsed;
            if (view == ProfilerView.Avg1s
                && (parsed >= TableSortColumn.AvgMsPerFrame && parsed <= TableSortColumn.AvgCall))
            {
                return parsed;
            }
            if (view != ProfilerView.Avg1s
                && (parsed >= TableSortColumn.RawMax && parsed <= TableSortColumn.GcSamples))
            {
                return parsed;
            }
            return fallback;
        }
        /// <summary>
        /// Uses only entries that have a stat and match the search. Avg1s takes a frame-budget
        /// snapshot at FrameBudgetTargetFps, and the other views take a plain snapshot. A row is
        /// shown only when its window has calls and calls per frame (Avg1s) or max samples (other
        /// views), so methods that never ran in the window are left out.
        /// </summary>
        private List<FlatRowView> BuildRows(int frame, float now)
        {
            List<FlatRowView> rows = new List<FlatRowView>();
            foreach (GeneralMethodEntry entry in _measuredEntries)
            {
                if (entry.Stat == null || !MatchesEntry(entry, _profilerSearch))
                    continue;
                RollingProfilerSnapshot snapshot = _profilerView == ProfilerView.Avg1s
                    ? entry.Stat.GetFrameBudgetSnapshot(frame, now, FrameBudgetTargetFps)
                    : entry.Stat.GetSnapshot(frame, now);
                bool visible = _profilerView == ProfilerView.Avg1s
                    ? snapshot.Avg1sWindowCalls > 0 && snapshot.Avg1sCallsPerFrame > 0
                    : snapshot.MaxSnapshot.WindowSampleCount > 0;
                if (visible)
                    rows.Add(new FlatRowView { Entry = entry, Snapshot = snapshot });
            }
            return SortRows(rows);
        }

        /// <summary>
        /// Groups rows by GroupId, with "(unknown)" used when the ID is null, and sorts the rows in
        /// each group. GroupBy never yields an empty group, so sorted[0] always exists and supplies
        /// the group name, with the assembly name and then "Unknown" as fallbacks.
        /// </summary>
        private List<GroupRowView> BuildGroupedRows(List<FlatRowView> rows)
        {
            List<GroupRowView> groups = rows.GroupBy(row => row.Entry.TypeEntry.GroupId ?? "(unknown)")
                .Select(group =>
                {
                    List<FlatRowView> sorted = SortRows(group.ToList());
                    GroupSummary summary = BuildSummary(sorted);
                    MethodTypeEntry groupType = sorted[0].Entry.TypeEntry;
                    return new GroupRowView
                    {
                        GroupId = group.Key,
                        GroupName = groupType.GroupName ?? groupType.AssemblyName ?? "Unknown",
                        Rows = sorted,
                        Summary = summary,
                        AggregateScore = _profilerView == ProfilerView.Avg1s
                            ? summary.Avg1sMsPerFrame
                            : summary.Max.ThirdMaxMs
                    };
                }).ToList();
            groups = SortGroups(groups);
            // _groupExpanded is read and written under _lock. A new group starts collapsed, and
            // existing groups keep the state they already have.
            lock (_lock)
            {
                foreach (GroupRowView group in groups)
                {
                    if (!_groupExpanded.ContainsKey(group.GroupId))
                        _groupExpanded[group.GroupId] = false;
                }
            }
            return groups;
        }
    }
}
