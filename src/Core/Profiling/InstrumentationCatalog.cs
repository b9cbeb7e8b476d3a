/*
 * A snapshot of Harmony's global patch state: every method registered as a patch callback by any
 * owner. Reading the state can fail, and then the catalog says it is incomplete and why.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace ValheimProfiler.Core.Profiling
{
    internal sealed class InstrumentationCatalog
    {
        private readonly HashSet<MethodInfo> _callbacks = new HashSet<MethodInfo>();

        internal bool IsComplete { get; private set; }
        internal string Error { get; private set; }

        internal static InstrumentationCatalog Capture()
        {
            InstrumentationCatalog catalog = new InstrumentationCatalog();
            try
            {
                foreach (MethodBase original in Harmony.GetAllPatchedMethods().ToList())
                {
                    Patches info = Harmony.GetPatchInfo(original);
                    if (info == null)
                        continue;
                    foreach (Patch patch in info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers)
                        .Concat(info.Finalizers).Concat(info.InnerPrefixes).Concat(info.InnerPostfixes))
                        catalog._callbacks.Add(patch.PatchMethod);
                }
                catalog.IsComplete = true;
            }
            catch (Exception error)
            {
                catalog.Error = InstrumentationLog.ExceptionSummary(error);
            }
            return catalog;
        }

        internal bool IsPatchCallback(MethodInfo method)
        {
            return _callbacks.Contains(method);
        }
    }
}
