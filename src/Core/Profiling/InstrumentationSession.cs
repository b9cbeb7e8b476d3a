/*
 * One tool's Harmony instrumentation: installs its prefix and finalizer on reserved methods,
 * tracks them in install order, removes only its own patches, newest first, and audits that none
 * is left behind. Failures land in the tool's report and in the operation's log, and uncertain
 * states make a restart required through the shared safety guard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace ValheimProfiler.Core.Profiling
{
    internal sealed class InstrumentationSession
    {
        internal sealed class CleanupResult
        {
            internal bool Verified;
            internal string Summary = "Removal was not verified.";
        }

        private readonly Harmony _harmony;
        private readonly InstrumentationSafety _safety;
        private readonly InstrumentationReport _report;
        private readonly InstrumentationLog _log;

        /// <summary>
        /// Methods whose hooks are in or may be in, in install order.
        /// </summary>
        private readonly List<MethodBase> _tracked = new List<MethodBase>();
        private readonly HashSet<MethodBase> _unresolved = new HashSet<MethodBase>();

        /// <summary>
        /// Every method this session patched since its last verified audit.
        /// </summary>
        private readonly HashSet<MethodBase> _patched = new HashSet<MethodBase>();

        internal InstrumentationSession(Harmony harmony, InstrumentationSafety safety, InstrumentationReport report, InstrumentationLog log)
        {
            _harmony = harmony;
            _safety = safety;
            _report = report;
            _log = log;
        }

        internal bool HasPending => _tracked.Count > 0;
        internal int PendingFailureCount => _unresolved.Count;

        internal bool TryInstall(MethodInfo method, HarmonyMethod prefix, HarmonyMethod finalizer, InstrumentationLog.Operation operation)
        {
            _patched.Add(method);
            try
            {
                _harmony.Patch(method, prefix: prefix, finalizer: finalizer);
                _tracked.Add(method);
                return true;
            }
            catch (Exception error)
            {
                _safety.RecordFailure(method, "Installation failed: " + InstrumentationLog.ExceptionSummary(error));
                RecordFailure(method, "Installation failed", error, false, operation);
                _safety.Release(method, _harmony.Id);
                if (HasOwnPatches(method))
                {
                    _tracked.Add(method);
                    _unresolved.Add(method);
                }
                return false;
            }
        }

        internal MethodBase[] GetRemovalPlan()
        {
            return Enumerable.Reverse(_tracked).ToArray();
        }

        /// <summary>
        /// Unpatches this owner's patches only. A failure makes a restart required.
        /// </summary>
        internal bool RemoveTracked(MethodBase method, InstrumentationLog.Operation operation)
        {
            try
            {
                _harmony.Unpatch(method, HarmonyPatchType.All, _harmony.Id);
                _tracked.Remove(method);
                _unresolved.Remove(method);
                _safety.Release(method, _harmony.Id);
                return true;
            }
            catch (Exception error)
            {
                RecordFailure(method, "Removal failed", error, true, operation);
                RequireRestart(method, "Removal failed: " + InstrumentationLog.ExceptionSummary(error));
                return false;
            }
        }

        internal CleanupResult AuditCleanup(InstrumentationLog.Operation operation, int attempted, int removed)
        {
            int stillPatched = _patched.Count(HasOwnPatches);
            CleanupResult result = new CleanupResult { Verified = stillPatched == 0 && _unresolved.Count == 0 };
            result.Summary = "Removal checks " + (result.Verified ? "passed" : "failed") + ". Attempted: " + attempted
                + ". Removed: " + removed + ". Still patched: " + stillPatched + ". Unresolved: " + _unresolved.Count + ".";
            if (result.Verified)
                _patched.Clear();
            else
                RequireRestart(null, "Cleanup could not be verified: " + stillPatched + " methods still patched.");
            return result;
        }

        internal CleanupResult RemoveAll(InstrumentationLog.Operation operation)
        {
            MethodBase[] plan = GetRemovalPlan();
            int removed = plan.Count(method => RemoveTracked(method, operation));
            return AuditCleanup(operation, plan.Length, removed);
        }

        internal void RequireRestart(MethodBase method, string reason)
        {
            if (method != null)
                _safety.RecordFailure(method, reason);
            _safety.RequireRestart(reason);
        }

        private bool HasOwnPatches(MethodBase method)
        {
            return Harmony.GetPatchInfo(method)?.Owners.Contains(_harmony.Id) == true;
        }

        /// <summary>
        /// Into the report and the operation, or the tool's log when no operation is open.
        /// </summary>
        private void RecordFailure(MethodBase method, string message, Exception error, bool restartRequired, InstrumentationLog.Operation operation)
        {
            _report.Failure(method, message, error, restartRequired);
            if (operation != null)
                operation.MethodFailure(method, message, error);
            else
                _log.Failure(message, error, restartRequired);
        }
    }
}
