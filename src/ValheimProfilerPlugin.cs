/*
 * The BepInEx plugin that the game loads. Awake builds the configuration and the app; the frame
 * update, the GUI pass and the shutdown are handed on to the app.
 */
using BepInEx;
using ValheimProfiler.Configuration;

namespace ValheimProfiler
{
    [BepInPlugin(PluginGuid, "Valheim Profiler", "1.0.0")]
    internal sealed class ValheimProfilerPlugin : BaseUnityPlugin
    {
        internal const string PluginGuid = "welderel.ValheimProfiler";

        private ValheimProfilerApp _app;

        private void Awake()
        {
            _app = new ValheimProfilerApp(Logger, new ValheimProfilerConfig(Config));
        }

        private void Update()
        {
            _app?.Update();
        }

        private void OnGUI()
        {
            _app?.OnGUI();
        }

        private void OnDestroy()
        {
            _app?.Shutdown();
        }
    }
}
