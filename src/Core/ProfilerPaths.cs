/*
 * Where the profiler keeps its own files: one folder under BepInEx/config named after the plugin.
 */
using System.IO;
using BepInEx;

namespace ValheimProfiler.Core
{
    internal static class ProfilerPaths
    {
        /// <summary>
        /// For example "GeneralMethodSelection.cfg" gives
        /// BepInEx/config/welderel.ValheimProfiler/GeneralMethodSelection.cfg.
        /// </summary>
        internal static string GetConfigFilePath(string name)
        {
            return Path.Combine(Paths.ConfigPath, ValheimProfilerPlugin.PluginGuid, name);
        }
    }
}
